using System;
using System.Linq;
using Azure.Storage.Blobs;

namespace Cyvelio
{
    public class CloudConnectionParametersAzureBlobStorage
    {
        public enum AZURE_CONNECTION_METHOD
        {
            USE_DEFAULT,
            CONNECTION_STRING
        }

        public enum CONNECTION_STRING_TYPE
        {
            PUBLIC,
            KEY,
            SAS,
            UNKNOWN
        }

        public enum AZURE_CONNECTION_STRING_KEY
        {
            DefaultEndpointsProtocol,
            AccountName,
            AccountKey,
            EndpointSuffix,
            SharedAccessSignature,
            BlobEndpoint
        }

        public AZURE_CONNECTION_METHOD ConnectionMethod;
        public string AzureConnectionString;

        public CloudConnectionParametersAzureBlobStorage(
            AZURE_CONNECTION_METHOD connectionMethod, string? connectionString)
        {
            ConnectionMethod = connectionMethod;
            AzureConnectionString = connectionString!;
        }

        /// <summary>
        /// Probes anonymously against the URL host: true if the exact blob exists or anything is
        /// listed under it as a prefix; any error, including a denied request, counts as not
        /// public.
        /// </summary>
        private static bool CheckPublicAccess(string url)
        {
            try
            {
                var uri = new Uri(url);
                var segments = uri.AbsolutePath.TrimStart('/').Split('/');
                var containerName = segments[0];
                // For "/vol/a/b.vds" the container is "vol" and the blob name "a/b.vds"; with only
                // a container the name is empty.
                var blobName = string.Join("/", segments, 1, segments.Length - 1);
                var serviceClient = new BlobServiceClient(new Uri($"https://{uri.Host}"));
                var containerClient = serviceClient.GetBlobContainerClient(containerName);
                var blobClient = containerClient.GetBlobClient(blobName);
                if (blobClient.Exists())
                {
                    return true;
                }
                else
                {
                    var blob = containerClient.GetBlobsByHierarchy(prefix: blobName, delimiter: "/");
                    foreach(var b in blob)
                        return true; //found something
                    return false;
                }
            }
            catch(System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Order matters: a BlobEndpoint marks a SAS string, an AccountName marks a key string, and
        /// only without either is the network probed for public access.
        /// </summary>
        public static CONNECTION_STRING_TYPE GetConnectionStringType(string url, string? connectionString)
        {
            if (GetValueFromConnectionString(connectionString, AZURE_CONNECTION_STRING_KEY.BlobEndpoint) != null)
            {
                return CONNECTION_STRING_TYPE.SAS;
            }
            if (GetValueFromConnectionString(connectionString, AZURE_CONNECTION_STRING_KEY.AccountName) != null)
            {
                return CONNECTION_STRING_TYPE.KEY;
            }
            if (CheckPublicAccess(url))
            {
                return CONNECTION_STRING_TYPE.PUBLIC;
            }
            else
            {
                return CONNECTION_STRING_TYPE.UNKNOWN;
            }
        }

        /// <summary>
        /// Matching is by substring, so the first pair containing the key name anywhere wins, and
        /// the value is what remains after removing "Key=".
        /// </summary>
        public static string? GetValueFromConnectionString(string? connectionString, AZURE_CONNECTION_STRING_KEY key)
        {
            if (connectionString == null)
            {
                return null;
            }
            var keyString = key.ToString();
            // Empty pairs from a trailing ";" are harmless since they match nothing.
            var pairs = connectionString.Split(";").AsEnumerable().ToList();
            foreach (var pair in pairs)
            {
                if (pair.Contains(keyString))
                {
                    return pair.Replace(keyString + "=", string.Empty);
                }
            }
            return null;
        }

        static private string? GetSharedAccessSignatureFromConnectionString(string connectionString)
        {
            return GetValueFromConnectionString(connectionString, AZURE_CONNECTION_STRING_KEY.SharedAccessSignature);
        }
    }
}
