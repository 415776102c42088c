/*
 * Holds how an Azure Blob Storage connection is made, and sorts a connection string into SAS, key,
 * public or unknown. Classification is static: the string's semicolon-separated segments are
 * searched for BlobEndpoint and then AccountName. Only when neither key is present is the target
 * URL probed anonymously over the network.
 */
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using Cyvelio.GroundModel.Core.Integration;
using System;
using System.Linq;
using static System.Net.WebRequestMethods;

namespace Cyvelio.GroundModel.Core.Models
{
    public class CloudConnectionParametersAzureBlobStorage
    {
        public enum AZURE_CONNECTION_METHOD
        {
            USE_DEFAULT = 0,
            CONNECTION_STRING = 1
        }
        /// <summary>
        /// Members are matched against connection-string text through ToString, so each member name
        /// must be spelled exactly as the key appears in the string.
        /// </summary>
        public enum AZURE_CONNECTION_STRING_KEY : int
        {
            DefaultEndpointsProtocol,
            AccountName,
            AccountKey,
            EndpointSuffix,
            SharedAccessSignature,
            BlobEndpoint
        }
        public CloudConnectionParametersAzureBlobStorage.AZURE_CONNECTION_METHOD ConnectionMethod;
        public string? AzureConnectionString;
        public CloudConnectionParametersAzureBlobStorage(CloudConnectionParametersAzureBlobStorage.AZURE_CONNECTION_METHOD connectionMethod, string connectionString)
        {
            ConnectionMethod = connectionMethod;
            AzureConnectionString = connectionString;
        }

        /// <summary>
        /// Anonymous probe. Any exception, whether from a malformed URL, a network error or denied
        /// access, returns false rather than propagating.
        /// </summary>
        private static bool CheckPublicAccess(string url)
        {
            try
            {
                var uri = new Uri(url);
                var pathSegments = uri.AbsolutePath.TrimStart('/').Split('/');

                string containerName = pathSegments[0];
                string blobPath = string.Join("/", pathSegments, 1, pathSegments.Length - 1);

                // The client is built from the host alone, with no credential, so it only succeeds
                // against containers that allow anonymous reads.
                var blobServiceClient = new BlobServiceClient(new Uri($"https://{uri.Host}"));
                var containerClient = blobServiceClient.GetBlobContainerClient(containerName);
                var blobClient = containerClient.GetBlobClient(blobPath);

                if (blobClient.Exists())
                {
                    return true;
                }

                // When no single blob has that name, the path is treated as a folder prefix. Any
                // one listed item counts as public access.
                var blobHierarchyItems = containerClient.GetBlobsByHierarchy(BlobTraits.None, BlobStates.None, "/", blobPath);
                foreach (var item in blobHierarchyItems)
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {

                return false;
            }

        }
        public enum CONNECTION_STRING_TYPE
        {
            PUBLIC,
            KEY,
            SAS,
            UNKNOWN
        }
        public static CONNECTION_STRING_TYPE GetConnectionStringType(string url, string connectionString)
        {
            // Order matters: a string containing both BlobEndpoint and AccountName is classed as
            // SAS. The network probe runs only after both key checks fail.
            if( GetValueFromConnectionString(connectionString, AZURE_CONNECTION_STRING_KEY.BlobEndpoint) is not null)
            {
                return CONNECTION_STRING_TYPE.SAS;
            }
            if (GetValueFromConnectionString(connectionString, AZURE_CONNECTION_STRING_KEY.AccountName) is not null)
            {
                return CONNECTION_STRING_TYPE.KEY;
            }
            if (CheckPublicAccess(url))
            {
                return CONNECTION_STRING_TYPE.PUBLIC;
            }
            return CONNECTION_STRING_TYPE.UNKNOWN;
        }

        public static string? GetValueFromConnectionString(string connectionString, AZURE_CONNECTION_STRING_KEY key)
        {
            if(connectionString is null)
            {
                return null;
            }
            var token = key.ToString();
            // Returns the first segment containing the key name anywhere, with "Key=" stripped.
            // For "AccountName=abc;AccountKey=xyz" and AccountName the result is "abc". Returns
            // null when no segment matches.
            foreach (var part in connectionString.Split(";").ToList())
            {
                if (part.Contains(token))
                {
                    return part.Replace(token + "=", string.Empty);
                }
            }
            return null;
        }
        private static string? GetSharedAccessSignatureFromConnectionString(string connectionString)
        {
            return GetValueFromConnectionString(connectionString, AZURE_CONNECTION_STRING_KEY.SharedAccessSignature);
        }
    }
}
