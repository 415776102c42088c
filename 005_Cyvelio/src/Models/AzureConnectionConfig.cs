/*
 * Holds an Azure Blob Storage connection built in one of three ways, recorded in Method: a full
 * connection string, a SAS URL, or an account name and key. The three factories fill the fields
 * for their method, and GetConnectionString and ToDict both branch on Method. Fields that belong
 * to other methods are ignored. The connection string is text for the Azure SDK, and IsConnected
 * raises PropertyChanged for bound views.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cyvelio.Models
{
    /// <summary>
    /// Configuration for Azure Blob Storage cloud connections.
    /// Supports connection string, SAS URL, or account name/key authentication.
    /// </summary>
    public class AzureConnectionConfig : ICloudConnectionConfig, INotifyPropertyChanged
    {
        /// <summary>
        /// The Description attributes hold human-readable labels for each method.
        /// </summary>
        public enum ConnectionMethod
        {
            [Description("Storage Account Connection String")]
            StorageAccountConnectionString,
            [Description("Shared Access Signature (SAS) URL")]
            SharedAccessSignatureUrl,
            [Description("Storage Account Name and Key")]
            StorageAccountNameAndKey
        }

        #region === Properties ===

        /// <summary>
        /// The authentication method used for this connection.
        /// </summary>
        public ConnectionMethod Method { get; set; }

        /// <summary>
        /// Azure Storage Account connection string (used when Method is StorageAccountConnectionString).
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Shared Access Signature URL (used when Method is SharedAccessSignatureUrl).
        /// </summary>
        public string ServiceUrl { get; set; }

        /// <summary>
        /// Azure storage account name (used when Method is StorageAccountNameAndKey).
        /// </summary>
        public string AccountName { get; set; }

        /// <summary>
        /// Azure storage account key (used when Method is StorageAccountNameAndKey).
        /// </summary>
        public string AccountKey { get; set; }

        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            // The event fires on every assignment, even when the value does not change.
            set { _isConnected = value; OnPropertyChanged(nameof(IsConnected)); }
        }
        #endregion

        #region === Constructors & Factory Methods ===
        /// <summary>
        /// Construct a new connection configuration with empty connection informatin.
        /// </summary>
        public AzureConnectionConfig(Guid id, string title, string description)
        {
            // Method is left at its default, the first enum member
            // (StorageAccountConnectionString), until a factory or caller sets it.
            Id = id;
            Title = title;
            Description = description;
        }

        /// <summary>
        /// Stores the string as given. GetConnectionString returns it without checking or changing
        /// it.
        /// </summary>
        public static AzureConnectionConfig BuildFromConnectionString(Guid Id, string title, string connectionString, string description = "")
        {
            return new AzureConnectionConfig(Id, title, description)
            {
                Method = AzureConnectionConfig.ConnectionMethod.StorageAccountConnectionString,
                ConnectionString = connectionString
            };
        }

        public static AzureConnectionConfig BuildFromAccountNameAndKey(Guid Id, string title,string accountName, string accountKey, string description = "")
        {
            return new AzureConnectionConfig(Id, title, description)
            {
                Method = AzureConnectionConfig.ConnectionMethod.StorageAccountNameAndKey,
                AccountName = accountName,
                AccountKey = accountKey
            };
        }

        /// <summary>
        /// The URL is parsed only later, by GetConnectionString.
        /// </summary>
        public static AzureConnectionConfig BuildFromSASUrl(Guid Id, string title, string serviceUrl, string description = "")
        {
            return new AzureConnectionConfig(Id, title, description)
            {
                Method = AzureConnectionConfig.ConnectionMethod.SharedAccessSignatureUrl,
                ServiceUrl = serviceUrl
            };
        }

        #endregion

        #region === ICloudConnectionConfig Implementation ===

        public Guid Id { get; }

        public CloudProvider Provider => CloudProvider.Azure;

        public string Title { get; }

        public string Description { get; set; }

        /// <summary>
        /// Build the .NET Azure SDK-compatible connection string from the configured authentication method.
        /// </summary>
        public string GetConnectionString()
        {
            // Each case reads only the properties for its method.
            switch (Method)
            {
                case ConnectionMethod.StorageAccountConnectionString:
                    return ConnectionString;
                case ConnectionMethod.StorageAccountNameAndKey:
                    // Example: account "acct" with key K gives
                    // "DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=K;EndpointSuffix=core.windows.net".
                    var fullAccountCS = $"DefaultEndpointsProtocol=https;AccountName={AccountName};AccountKey={AccountKey}" +
                        $";EndpointSuffix=core.windows.net";
                    return fullAccountCS;
                case ConnectionMethod.SharedAccessSignatureUrl:
                    // Parse the SAS URL
                    if (!Uri.TryCreate(ServiceUrl, UriKind.Absolute, out var uri))
                    {
                        return string.Empty;
                    }
                    var baseUri = uri.Host.Split('.');
                    if (baseUri.Length < 1)
                    {
                        return string.Empty;
                    }
                    // The first part is the account name
                    var accountName = baseUri[0];

                    // The SAS token is in the query string
                    var sasToken = uri.Query.TrimStart('?');
                    if (string.IsNullOrEmpty(accountName) || string.IsNullOrEmpty(sasToken))
                    {
                        return string.Empty;
                    }

                    // Build the connection string
                    string connectionString = $"DefaultEndpointsProtocol=https;" + $"AccountName={accountName};" + $"SharedAccessSignature={sasToken}";
                    return connectionString;
                default:
                    // The known methods yield a string, possibly empty. Only an undefined enum
                    // value yields null.
                    return null;
            }
        }

        public Dictionary<string, string> ToDict()
        {
            // These four keys are always present. The switch then adds the keys for the active
            // method, so the set of keys changes with Method.
            var dic = new Dictionary<string, string>
            {
                { "Title", Title },
                { "Description", Description },
                { "Provider", Provider.ToString() },
                { "ConnectionMethod", Method.ToString() }
            };
            switch (Method)
            {
                case ConnectionMethod.StorageAccountConnectionString:
                    dic["StorageAccountConnectionString"] = ConnectionString;
                    break;
                case ConnectionMethod.SharedAccessSignatureUrl:
                    dic["ServiceUrl"] = ServiceUrl;
                    break;
                case ConnectionMethod.StorageAccountNameAndKey:
                    dic["AccountName"] = AccountName;
                    // In name-and-key mode the dictionary holds the account key in plain text.
                    dic["AccountKey"] = AccountKey;
                    break;
            }
            return dic;
        }

        #endregion

        #region === INotifyPropertyChanged ===

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns false and raises nothing when the value is equal, so the event fires only on
            // a real change.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion
    }
}
