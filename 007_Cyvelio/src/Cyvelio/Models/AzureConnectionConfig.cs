/*
 * Describes an Azure storage account connection given in one of three ways, chosen by Method: a
 * full connection string, a SAS URL, or an account name and key. GetConnectionString and ToDict
 * both switch on Method, so only the properties of the current method are used. Values left in the
 * other properties are neither returned nor exported. IsConnected raises PropertyChanged on each
 * assignment for UI binding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cyvelio.Models
{
    public class AzureConnectionConfig : ICloudConnectionConfig, INotifyPropertyChanged
    {
        public AzureConnectionConfig(Guid id, string title, ConnectionMethod method)
        {
            this.Id = id;
            this.Title = title;
            this.Method = method;
        }

        public Guid Id { get; }
        public CloudProvider Provider => CloudProvider.Azure;
        public string Title { get; }
        public string Description { get; set; }

        private bool _isConnected = false;
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                _isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        public ConnectionMethod Method { get; set; }

        /// <summary>
        /// Returned unchanged by GetConnectionString and exported only when Method is
        /// ConnectionString.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Read only when Method is SASUrl. It must be an absolute URL whose host starts with the
        /// account name and whose query is the SAS token.
        /// </summary>
        public string ServiceUrl { get; set; }

        /// <summary>
        /// AccountName and AccountKey are used together, only for AccountNameAndKey.
        /// </summary>
        public string AccountName { get; set; }

        public string AccountKey { get; set; }

        public string GetConnectionString()
        {
            switch(Method)
            {
                case ConnectionMethod.ConnectionString:
                    return ConnectionString;
                case ConnectionMethod.AccountNameAndKey:
                    // The endpoint suffix is fixed to core.windows.net. Name acct and key K give
                    // "DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=K;EndpointSuffix=core.windows.net".
                    return $"DefaultEndpointsProtocol=https;AccountName={this.AccountName};AccountKey={this.AccountKey};EndpointSuffix=core.windows.net";
                case ConnectionMethod.SASUrl:
                    // Derived like the blob container config: the first host label becomes the
                    // account name and the query without "?" the SAS token. A relative or
                    // malformed ServiceUrl throws UriFormatException.
                    var uri = new Uri(ServiceUrl);
                    string accountName = uri.Host.Split('.')[0];
                    string sasToken = uri.Query.TrimStart('?');
                    return $"DefaultEndpointsProtocol=https;AccountName={accountName};SharedAccessSignature={sasToken}";
            }
            // Reached only for a Method value outside the three named members, such as one cast
            // from an integer.
            return null;
        }

        public Dictionary<string, string> ToDict()
        {
            var dict = new Dictionary<string, string>(){
                {"Title", this.Title },
                {"Description", this.Description }
            };
            // Provider and ConnectionMethod are always written. ConnectionMethod holds the member
            // name, such as "SASUrl", which is the form Enum.Parse accepts.
            dict.Add("Provider", this.Provider.ToString());
            dict.Add("ConnectionMethod", this.Method.ToString());
            switch (this.Method)
            {
                case ConnectionMethod.ConnectionString:
                    // Only the active method's fields are added, so values held for the other
                    // methods are not part of the exported map.
                    dict["ConnectionString"] = ConnectionString;
                    break;
                case ConnectionMethod.SASUrl:
                    dict["ServiceUrl"] = ServiceUrl;
                    break;
                case ConnectionMethod.AccountNameAndKey:
                    dict["AccountName"] = AccountName;
                    dict["AccountKey"] = AccountKey;
                    break;

            }
            return dict;
        }

        /// <summary>
        /// The Description attributes hold display text; the value itself is exported and parsed by
        /// member name.
        /// </summary>
        public enum ConnectionMethod
        {
            [System.ComponentModel.Description("Connection String")]
            ConnectionString,
            [System.ComponentModel.Description("SAS URL")]
            SASUrl,
            [System.ComponentModel.Description("Account Name and Key")]
            AccountNameAndKey
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Assigns and raises PropertyChanged only when the value differs under the default
        /// equality comparer. Returns whether it changed.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
