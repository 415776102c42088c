/*
 * A connection to a single blob container given by a SAS URL. The container name is taken from the
 * URL path once, in the constructor. GetConnectionString rebuilds an account-name-plus-signature
 * connection string from the URL's host and query each time it is called.
 */
using Cyvelio.GroundModel.Core.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cyvelio.Models
{
    public class AzureBlobContainerConnectionConfig : ICloudConnectionConfig, INotifyPropertyChanged
    {
        private bool _isConnected;

        public Guid Id { get; }

        public CloudProvider Provider => CloudProvider.AzureBlobContainer;

        public string Title { get; }

        public string Description { get; set; }

        public string SasUrl { get; set; }

        public string ContainerName { get; set; }

        public AzureBlobContainerConnectionConfig(Guid id, string title, string sasUrl)
        {
            Id = id;
            Title = title;
            SasUrl = sasUrl;
            // Computed only here, so a later change to SasUrl leaves ContainerName as it was.
            ContainerName = GetContainerNameFromSasUri(sasUrl);
        }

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
            return new Dictionary<string, string>
            {
                {"Provider", Provider.ToString() },
                {"Title",  Title},
                {"Description",  Description },
                {"SasUrl",  SasUrl },
            };
        }

        /// <summary>
        /// The account name is the first label of the host, and the signature is the query without
        /// its leading '?'. If the URL is not absolute, or either part is empty, the result is an
        /// empty string.
        /// </summary>
        public string GetConnectionString()
        {
            if (!Uri.TryCreate(SasUrl, UriKind.Absolute, out var uri))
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
        }
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                // Raises PropertyChanged on every set, even when the value is unchanged.
                _isConnected = value;
                OnPropertyChanged(nameof(IsConnected));
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
