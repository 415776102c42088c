/*
 * Holds an Azure Blob container connection described by a single SAS URL. The constructor derives
 * the container name from the URL's path once. GetConnectionString derives the account name from
 * the host and the token from the query, producing https connection-string text.
 */
using System;
using System.Collections.Generic;

namespace Cyvelio.Models
{
    public class AzureBlobContainerConnectionConfig : ICloudConnectionConfig, System.ComponentModel.INotifyPropertyChanged
    {
        public Guid Id { get;  }

        public CloudProvider Provider => CloudProvider.AzureBlobContainer;

        public string Title { get;  }

        public string Description { get; set; }

        public string SasUrl { get; set; }

        public string ContainerName { get; set; }

        public AzureBlobContainerConnectionConfig(Guid id, string title, string sasUrl)
        {
            this.Id = id;
            this.Title = title;
            this.SasUrl = sasUrl;
            // This is computed only here, so a later change to SasUrl leaves ContainerName
            // unchanged.
            this.ContainerName = GetContainerNameFromSasUri(sasUrl);
        }

        /// <summary>
        /// Segments of a path "/logs/a.las" are "/", "logs/" and "a.las", so the result is "logs".
        /// A relative URL, or one with no path segment, gives "".
        /// </summary>
        private static string GetContainerNameFromSasUri(string sasUri)
        {
            if (!Uri.TryCreate(sasUri, UriKind.Absolute, out var uri))
            {
                return string.Empty;
            }
            if (uri.Segments.Length < 2)
            {
                return string.Empty;
            }
            return uri.Segments[1].TrimEnd('/');
        }

        public Dictionary<string, string> ToDict()
        {
            // Includes the SAS URL but not the derived container name.
            return new Dictionary<string, string>
            {
                { "Provider", this.Provider.ToString() },
                { "Title", this.Title },
                { "Description", this.Description },
                { "SasUrl", this.SasUrl }
            };
        }

        public string GetConnectionString()
        {
            // Parse the SAS URL
            if (!Uri.TryCreate(this.SasUrl, UriKind.Absolute, out var uri))
            {
                return string.Empty;
            }
            // The account name is taken as the first dot-separated label of the host.
            var baseUri = uri.Host.Split('.');
            if (baseUri.Length < 1)
            {
                return string.Empty;
            }
            // The first part is the account name
            var accountName = baseUri[0];

            // The SAS token is in the query string
            var sasToken = uri.Query.TrimStart('?');
            // A URL with no query gives an empty token and returns "", as does an empty first host
            // label.
            if (string.IsNullOrEmpty(accountName) || string.IsNullOrEmpty(sasToken))
            {
                return string.Empty;
            }
            // Build the connection string
            string connectionString = $"DefaultEndpointsProtocol=https;" + $"AccountName={accountName};" + $"SharedAccessSignature={sasToken}";
            return connectionString;
        }

        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            set { _isConnected = value; OnPropertyChanged(nameof(IsConnected)); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
