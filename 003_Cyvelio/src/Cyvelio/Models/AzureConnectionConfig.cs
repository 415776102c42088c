/*
 * Describes an Azure Storage account connection in one of three ways. The chosen ConnectionMethod
 * decides which nullable settings GetConnectionString reads and which ones ToDict includes. The
 * settings for the other methods are ignored, so they can stay null. Setting IsConnected notifies
 * listeners through PropertyChanged.
 */
using Cyvelio.GroundModel.Core.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cyvelio.Models
{
    public class AzureConnectionConfig : ICloudConnectionConfig, System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isConnected;

        // Defines the connection method to an Azure Storage account.
        public enum ConnectionMethod
        {
            [Description("Connection String")]
            ConnectionString,
            [Description("SAS URL")]
            SASUrl,
            [Description("Account Name and Key")]
            AccountNameAndKey
        }

        /// <summary>
        /// Can be changed after construction; both GetConnectionString and ToDict read it on every
        /// call.
        /// </summary>
        public ConnectionMethod Method { get; set; }
        public string? ConnectionString { get; set; }
        public string? ServiceUrl { get; set; }
        public string? AccountName { get; set; }
        public string? AccountKey { get; set; }
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                _isConnected = value;
                OnPropertyChanged(nameof(IsConnected));
            }
        }

        // Creates a new instance of the AzureConnectionConfig class.
        public AzureConnectionConfig(Guid id, string title, ConnectionMethod method)
        {
            Id = id;
            Title = title;
            Method = method;
        }
        // Summary:
        //     The unique identifier for this account.
        public Guid Id { get; }
        // Summary:
        //     The cloud provider this account belongs to.
        public CloudProvider Provider => CloudProvider.Azure;
        // Summary:
        //     The title or name of this account.
        public string Title { get; }

        public string Description { get; set; }

        public string GetConnectionString()
        {
            // The switch on the method decides the format of the returned string.
            switch (Method)
            {
                case ConnectionMethod.ConnectionString:
                    // Returned exactly as stored, so it may be null.
                    return ConnectionString;
                case ConnectionMethod.AccountNameAndKey:
                    // Builds a key-based string with the fixed suffix core.windows.net; a null
                    // name or key is inserted as empty text.
                    return $"DefaultEndpointsProtocol=https;AccountName={AccountName};AccountKey={AccountKey};EndpointSuffix=core.windows.net";
                case ConnectionMethod.SASUrl:
                    // Same derivation as for a container SAS URL: the account is the first host
                    // label and the signature is the query without '?'. If the URL is not
                    // absolute, or either part is empty, the result is an empty string.
                    if (!Uri.TryCreate(this.ServiceUrl, UriKind.Absolute, out var uri))
                    {
                        return string.Empty;
                    }
                    var hostParts = uri.Host.Split('.');
                    if (hostParts.Length < 1)
                    {
                        return string.Empty;
                    }
                    var accountName = hostParts[0];
                    var sharedAccessSignature = uri.Query.TrimStart('?');

                    if (string.IsNullOrEmpty(accountName) || string.IsNullOrEmpty(sharedAccessSignature))
                    {
                        return string.Empty;
                    }

                    return $"DefaultEndpointsProtocol=https;AccountName={accountName};SharedAccessSignature={sharedAccessSignature}";
                default:
                    // Reached only by a value outside the three named methods, for example one
                    // produced by a cast.
                    return null;
            }
        }
        // Summary:
        //     Serializes the account to a dictionary.
        //
        // Returns:
        //     A dictionary with the title, description, provider name, connection method and its settings.
        public Dictionary<string, string> ToDict()
        {
            // The base entries are always present; the entries that follow depend on the method.
            var dict = new Dictionary<string, string>
            {
                { "Title",   this.Title },
                { "Description", this.Description },
                { "Provider", this.Provider.ToString() },
                { "ConnectionMethod", this.Method.ToString() }
            };

            // Adds only the active method's settings, so the dictionary also says which settings
            // to restore. The account key is included as plain text.
            switch (this.Method)
            {
                case ConnectionMethod.ConnectionString:
                    dict["ConnectionString"] = this.ConnectionString;
                    break;
                case ConnectionMethod.SASUrl:
                    dict["ServiceUrl"] = this.ServiceUrl;
                    break;
                case ConnectionMethod.AccountNameAndKey:
                    dict["AccountName"] = this.AccountName;
                    dict["AccountKey"] = this.AccountKey;
                    break;
            }

            return dict;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Assigns and raises PropertyChanged only when the value differs, and returns whether it
        /// changed.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
