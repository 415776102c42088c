/*
 * Describes a connection to one Azure blob container given by a SAS URL. The constructor derives
 * ContainerName from the URL's first path segment. GetConnectionString rebuilds a storage
 * connection string from the URL's host and query, so both depend on SasUrl being an absolute URL.
 * ToDict exports provider, title, description and SAS URL but not the container name, which is
 * derived again when the object is constructed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cyvelio.Models
{
    internal class AzureBlobContainerConnectionConfig : ICloudConnectionConfig, INotifyPropertyChanged
    {
        public Guid Id { get; }
        public CloudProvider Provider => CloudProvider.AzureBlobContainer;
        public string Title { get; }
        public string Description { get; set; }
        public string SasUrl { get; set; }
        public string ContainerName { get; set; }

        private bool _isConnected;

        public AzureBlobContainerConnectionConfig(Guid id, string title, string sasUrl)
        {
            this.Id = id;
            this.Title = title;
            this.SasUrl = sasUrl;
            ContainerName = GetContainerNameFromSasUri(sasUrl);
        }

        private static string GetContainerNameFromSasUri(string sasUri)
        {
            if (!Uri.TryCreate(sasUri, UriKind.Absolute, out var uri) || uri.Segments.Length < 2) return string.Empty;
            return uri.Segments[1].TrimEnd('/');
        }



        public Dictionary<string, string> ToDict()
        {
            return new Dictionary<string, string>()
            {
                {"Provider", this.Provider.ToString()},
                {"Title", this.Title },
                {"Description", this.Description },
                {"SasUrl", this.SasUrl }
            };
        }

        public string GetConnectionString()
        {
            // Unlike the constructor, this parses with new Uri, so a relative or malformed SasUrl
            // throws UriFormatException here.
            var uri = new Uri(SasUrl);
            // The account is the first host label: acct.blob.core.windows.net gives "acct". The
            // query without its leading "?" becomes the SAS token.
            string accountName = uri.Host.Split('.')[0];
            string sasToken = uri.Query.TrimStart('?');
            return $"DefaultEndpointsProtocol=https;AccountName={accountName};SharedAccessSignature={sasToken}";
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                _isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
