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
        /// The service client is built from the host alone, with no credentials, so this succeeds
        /// only for anonymously readable data. Any exception, such as a malformed URL, a refused
        /// request or a network error, counts as not public.
        /// </summary>
        private static bool CheckPublicAccess(string url)
        {
            try
            {
                var uri = new Uri(url);
                var segments = uri.AbsolutePath.TrimStart('/').Split('/');
                var containerName = segments[0];
                // For the path /data/a/b.vds the container is "data" and the blob name is
                // "a/b.vds". A container-only path gives an empty blob name.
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
                    // If no blob has exactly this name, the path is treated as a prefix. One
                    // listed item is enough to count as found.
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
        /// The order of checks decides the result. A BlobEndpoint key means SAS even without a
        /// signature, and an AccountName key means KEY. Only when neither key is present, including
        /// a null connection string, does the method make network calls.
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
        /// Splits on ';' and returns the first segment that contains the key name, with "Key="
        /// removed. For example, "AccountName=foo;AccountKey=bar" with AccountName gives "foo". It
        /// returns null when no segment matches.
        /// </summary>
        public static string? GetValueFromConnectionString(string? connectionString, AZURE_CONNECTION_STRING_KEY key)
        {
            if (connectionString == null)
            {
                return null;
            }
            var keyString = key.ToString();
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

    public static class CloudUtils
    {
        public static (string? container, string? path) ParseS3Key(string s3Key)
        {
            if (s3Key.StartsWith("s3://"))
            {
                s3Key = s3Key.Substring(5);
            }
            else
            {
                return (null, null);
            }

            int firstSlashIndex = s3Key.IndexOf('/');
            if (firstSlashIndex == -1 || firstSlashIndex == 0)
            {
                return (null, null);
            }

            string bucketName = s3Key.Substring(0, firstSlashIndex);
            string keyPath = s3Key.Substring(firstSlashIndex + 1);

            return (bucketName, keyPath);
        }

        public static (string? container, string? path) ParseAzureBlobUrl(string url)
        {
            var urlBreakdown = url.Split('/');

            // Check if we have enough components.
            // Expected format: https://<account_name>.blob.core.windows.net/<container_name>/<path_to_blob>
            // We will have at least 5 components after the split: ["https:", "", "<account_name>.blob.core.windows.net", "<container_name>", ...]
            if (urlBreakdown.Length < 5 || !url.StartsWith("https://") || !url.Contains(".blob.core.windows.net/"))
            {
                return (null, null);
            }

            string containerName = urlBreakdown[3];  // The container name is at index 3
            string blobPath = string.Join("/", urlBreakdown, 4, urlBreakdown.Length - 4);  // The rest is the blob path

            return (containerName, blobPath);
        }

        public static (string URL, string CONNECTION_STRING) BuildVdsUrlAndConnectionString(
            string inputUrl, string connectionString)
        {
            string VDS_URL;
            string CONNECTION_STRING;

            // Relative or malformed input makes Uri throw before any scheme is checked.
            var lUri = new Uri(inputUrl);

            var lScheme = lUri.Scheme;
            switch (lScheme)
            {
                case "file":
                case "s3":
                    VDS_URL = inputUrl;
                    // A null or empty connection string becomes "".
                    CONNECTION_STRING = string.IsNullOrEmpty(connectionString) ? "" : connectionString;
                    break;
                case "https":
                    string[] segments = lUri.AbsolutePath.TrimStart('/').Split('/');
                    string container = segments[0];
                    string blobPath = string.Join("/", segments, 1, segments.Length - 1);
                    var conStrType = CloudConnectionParametersAzureBlobStorage.GetConnectionStringType(inputUrl, connectionString!);

                    if (conStrType == CloudConnectionParametersAzureBlobStorage.CONNECTION_STRING_TYPE.SAS)
                    {
                        var sas = CloudConnectionParametersAzureBlobStorage.GetValueFromConnectionString(connectionString!, CloudConnectionParametersAzureBlobStorage.AZURE_CONNECTION_STRING_KEY.SharedAccessSignature);
                        // TrimEnd drops the trailing slash left by an empty blob path, so a
                        // container-only URL ends at the container. The host stays in this URL
                        // form, while the key and public forms take the account from the
                        // connection string.
                        VDS_URL = $"azureSAS://{lUri.Host}/{container}/{blobPath}".TrimEnd('/');
                        // If the string has no SharedAccessSignature key, sas is null and the
                        // concatenation leaves just "Suffix=?".
                        CONNECTION_STRING = "Suffix=?" + sas;
                    }
                    else
                    {
                        if (conStrType == CloudConnectionParametersAzureBlobStorage.CONNECTION_STRING_TYPE.KEY)
                        {
                            VDS_URL = $"azure://{container}/{blobPath}".TrimEnd('/');
                            CONNECTION_STRING = connectionString!;
                        }
                        else if (conStrType == CloudConnectionParametersAzureBlobStorage.CONNECTION_STRING_TYPE.PUBLIC)
                        {
                            VDS_URL = $"azure://{container}/{blobPath}".TrimEnd('/');
                            // The account name is the first host label, so
                            // "acct.blob.core.windows.net" gives "acct".
                            string accountName = lUri.Host.Split('.')[0];
                            // The string has no AccountKey, which matches the anonymous access
                            // found by CheckPublicAccess.
                            CONNECTION_STRING = $"DefaultEndpointsProtocol=https;AccountName={accountName};EndpointSuffix=core.windows.net";
                        }
                        else
                        {
                            // When the type is UNKNOWN, the input URL and connection string are
                            // returned as given.
                            VDS_URL = inputUrl;
                            CONNECTION_STRING = connectionString!;
                        }

                    }
                    break;
                default:
                    throw new Exception("Unsupported protocol.");
            }
            return (URL: VDS_URL, CONNECTION_STRING: CONNECTION_STRING);
        }
    }
}
