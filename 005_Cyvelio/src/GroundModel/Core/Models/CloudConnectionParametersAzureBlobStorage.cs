using Azure.Storage.Blobs;
using System.Linq;
using System;
using Azure.Storage.Blobs.Models;

namespace Cyvelio.GroundModel.Core.Models
{
    /// <summary>
    /// Holds how to reach Azure Blob Storage and works out which kind of connection string was
    /// given.
    /// </summary>
    public class CloudConnectionParametersAzureBlobStorage
    {
        public enum AZURE_CONNECTION_METHOD { USE_DEFAULT, CONNECTION_STRING };

        // Azure Storage Connection String
        // 1. EndpointSuffix: static value "core.windows.net"
        // 2. AccountKey: Azure Storage access key
        // 3. AccountName: Azure Storage account name
        // 4. BlobEndpoint: blob service endpoint of the account
        // 5. SharedAccessSignature: SAS token, easier to modify or revoke during maintenance
        public enum AZURE_CONNECTION_STRING_KEY { DefaultEndpointsProtocol, AccountName, AccountKey, EndpointSuffix, SharedAccessSignature, BlobEndpoint };

        public enum CONNECTION_STRING_TYPE { PUBLIC, KEY, SAS, UNKNOWN };

        public AZURE_CONNECTION_METHOD ConnectionMethod;
        public string AzureConnectionString;
        public CloudConnectionParametersAzureBlobStorage(AZURE_CONNECTION_METHOD connectionMethod, string connectionString)
        {
            this.ConnectionMethod = connectionMethod;
            this.AzureConnectionString = connectionString;
        }
        /// <summary>
        /// Returns true when the blob, or any blob under that prefix, can be reached with no
        /// credentials. Any failure, including a malformed URL, counts as not public.
        /// </summary>
        private static bool CheckPublicAccess(string url)
        {
            try
            {
                // Parse URL
                Uri blobUri = new Uri(url);

                // Extract components
                string[] segments = blobUri.AbsolutePath.TrimStart('/').Split('/');
                string containerName = segments[0];
                string blobName = string.Join("/", segments.Skip(1));

                // Create a blob container client WITHOUT credentials
                // This simulates an anonymous client
                var client = new BlobServiceClient(new Uri($"https://{blobUri.Host}"), options: null);
                BlobContainerClient containerClient = client.GetBlobContainerClient(containerName);

                // Try to get a reference to the blob
                BlobClient blobClient = containerClient.GetBlobClient(blobName);

                // Try to fetch properties - will fail if container is not public
                bool exists = blobClient.Exists();

                if (exists)
                {
                    return true;
                }
                else
                {

                    // Try to list blobs to check if container is public
                    var blobs = containerClient.GetBlobsByHierarchy(delimiter: "/", prefix: blobName);
                    using (var enumerator = blobs.GetEnumerator())
                    {
                        return enumerator.MoveNext();
                    }
                }
            }
            catch (Exception)
            {
                return false; // Any exception means not publicly accessible
            }
        }
        /// <summary>
        /// The order matters: BlobEndpoint means SAS, then AccountName means key, and only then is
        /// a network probe made for public access.
        /// </summary>
        public static CONNECTION_STRING_TYPE GetConnectionStringType(string url, string connectionString)
        {
            if (GetValueFromConnectionString(connectionString, AZURE_CONNECTION_STRING_KEY.BlobEndpoint) != null)
                return CONNECTION_STRING_TYPE.SAS;
            else if (GetValueFromConnectionString(connectionString, AZURE_CONNECTION_STRING_KEY.AccountName) != null)
                return CONNECTION_STRING_TYPE.KEY;
            else if (CheckPublicAccess(url))
                return CONNECTION_STRING_TYPE.PUBLIC;
            else
                return CONNECTION_STRING_TYPE.UNKNOWN;
        }


        /// <summary>
        /// Matches the first part that contains the key name anywhere, so a key name inside another
        /// part's text also matches. Null input gives null.
        /// </summary>
        public static string GetValueFromConnectionString(string connectionString, AZURE_CONNECTION_STRING_KEY key)
        {
            if (connectionString == null)
            {
                return null;
            }
            string keyValue = key.ToString();
            foreach (var part in connectionString.Split(";").ToList())
            {
                if (part.Contains(keyValue))
                {
                    return part.Replace(keyValue + "=", string.Empty);
                }
            }
            return null;
        }

        private static string GetSharedAccessSignatureFromConnectionString(string connectionString)
        {
            return GetValueFromConnectionString(connectionString, AZURE_CONNECTION_STRING_KEY.SharedAccessSignature);
        }
    }
}
