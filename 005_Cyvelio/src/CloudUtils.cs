using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using Cyvelio.GroundModel.Core.Models;
using Cyvelio.Models;

namespace Cyvelio
{
    public static class CloudUtils
    {

        public static bool AzureSupported()
        {
            return true;
        }

        // Extract name from the file path or URL
        public static string ExtractNameFromPathOrUrl(string url)
        {
            if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                // Handle URL or VDS connection string (e.g., Azure blob URL)
                string[] parts = url.Split("/");
                parts = Array.FindAll(parts, s => !string.IsNullOrWhiteSpace(s));
                if (parts.Length == 0)
                    return "unnamed.vds";
                else
                    return Path.GetFileNameWithoutExtension(parts.Last()) + ".vds";
            }
            else
            {
                // Handle file path
                return Path.GetFileName(url);
            }
        }

        //url could be s3://bucket/key
        public static (string, string) ParseS3Key(string s3Key)
        {
            // Check and strip the 's3://' prefix if it exists
            if (s3Key.StartsWith("s3://"))
            {
                s3Key = s3Key.Substring(5);
            }
            else
            {
                return (null, null);
            }

            // Find the index of the first '/' which separates the bucket from the key
            int index = s3Key.IndexOf('/');
            if (index == -1 || index == 0)
            {
                return (null, null);
            }

            // Extract the bucket and key
            string bucket = s3Key.Substring(0, index);
            string key = s3Key.Substring(index + 1);

            return (bucket, key);
        }

        //url not containing sas token 
        public static (string, string) ParseAzureBlobUrl(string url)
        {
            // Split the URL
            string[] parts = url.Split('/');

            // Check for the correct format
            if (parts.Length < 5 || !url.StartsWith("https://") || !url.Contains(".blob.core.windows.net/"))
            {
                return (null, null);
            }

            // Extract container and blob path
            string containerName = parts[3];
            string blobPath = string.Join("/", parts, 4, parts.Length - 4);

            return (containerName, blobPath);
        }

        /// <summary>
        /// Only a file: URI counts. Bare paths count too, because Uri turns absolute paths into
        /// file URIs. Unparseable input returns false.
        /// </summary>
        public static bool IsLocalFileSystem(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            try
            {
                var uri = new Uri(url);
                return uri.Scheme == "file";
            }
            catch (Exception)
            {
                return false;
            }
        }

        //if url has a prefix of a cloudprovider return that. otherwise return a local filesystem
        public static ICloudConnectionConfig GuessCloudConnectionConfigFromUrl(string url, ObservableCollection<ICloudConnectionConfig> connections)
        {
            if (connections == null || connections.Count == 0)
            {
                return null;
            }
            Uri uri;
            bool isValidUri = Uri.TryCreate(url, UriKind.Absolute, out uri);
            if (!isValidUri || uri == null)
            {
                return null;
            }

            ICloudConnectionConfig? cloud;

            switch (uri.Scheme)
            {
                case "file":
                    // Use the first OnDisk connection
                    cloud = connections.FirstOrDefault(c => c.Provider == CloudProvider.Local);
                    break;
                case "s3":
                    // Use the first AWS connection
                    cloud = connections.FirstOrDefault(c => c.Provider == CloudProvider.AWS);
                    break;
                case "https":
                    // Use the first Azure connection
                    cloud = connections.FirstOrDefault(c => c.Provider == CloudProvider.Azure || c.Provider == CloudProvider.AzureBlobContainer);
                    break;
                default:
                    cloud = null;
                    break;
            }

            return cloud;
        }

        //assume the protocol is correct, based on urlending. should be matched with buildvdsurl
        public static (string url, string connectionString) BuildVdsUrlAndConnectionString(string inputUrl, string connectionString)
        {
            if (!AzureSupported())
            {
                if (inputUrl.Contains("blob.core.windows.net") || inputUrl.Contains("blob.storage.azure.net"))
                {
                    throw new Exception("Trying to read Azure url, but Azure is not supported.");
                }
            }

            Uri uri = new Uri(inputUrl);
            var protocol = uri.Scheme;
            switch (protocol)
            {
                case "file": //file://path/to/file
                    string url_file = uri.LocalPath; //there are only 2 //, because no host
                    string connectionStringFile = !string.IsNullOrEmpty(connectionString) ? connectionString : "";
                    return (url_file, connectionStringFile);
                
                case "s3": //s3://bucket/path/to/file
                    string url_s3 = inputUrl.TrimEnd('/');
                    // Spaces become '+' in S3 keys.
                    url_s3 = url_s3.Replace(" ", "+");
                    string connStr_s3 = !string.IsNullOrEmpty(connectionString) ? connectionString : "";
                    return (url_s3, connStr_s3);
                
                case "https":
                    // For https, the first path segment is the container and the rest is the blob
                    // path.
                    var pathParts = uri.AbsolutePath.TrimStart('/').Split('/');
                    string container = pathParts[0];
                    string blobPath = string.Join("/", pathParts, 1, pathParts.Length - 1);

                    CloudConnectionParametersAzureBlobStorage.CONNECTION_STRING_TYPE type = //SAS if sas is set. Fallback to blobcontainerkey
                        CloudConnectionParametersAzureBlobStorage.GetConnectionStringType(inputUrl, connectionString);
                    if (type == CloudConnectionParametersAzureBlobStorage.CONNECTION_STRING_TYPE.SAS)
                    {
                        var sas_prefix = CloudConnectionParametersAzureBlobStorage.GetValueFromConnectionString(connectionString,
                            CloudConnectionParametersAzureBlobStorage.AZURE_CONNECTION_STRING_KEY.SharedAccessSignature);
                        // SAS access keeps the host in the URL and passes the token as a query
                        // suffix.
                        var url_ConnA = $"azureSAS://{uri.Host}/{container}/{blobPath}".TrimEnd('/');
                        var connStr_ConnA = "Suffix=?" + sas_prefix;
                        return (url_ConnA, connStr_ConnA);
                    }
                    else if (type == CloudConnectionParametersAzureBlobStorage.CONNECTION_STRING_TYPE.KEY) //use the account name and connection string
                    {
                        var url_keyConn = $"azure://{container}/{blobPath}".TrimEnd('/');
                        var connectionStringKeyConn = connectionString;

                        return (url_keyConn, connectionStringKeyConn);
                    }
                    else if (type == CloudConnectionParametersAzureBlobStorage.CONNECTION_STRING_TYPE.PUBLIC)
                    {
                        var url_default = $"azure://{container}/{blobPath}".TrimEnd('/');

                        // Build a connection string from the account name in the host
                        string accountName = uri.Host.Split('.')[0];
                        // PUBLIC builds a connection string from the account name, which is the
                        // first label of the host, and adds no credentials.
                        string cs = "DefaultEndpointsProtocol=https;AccountName=" + accountName + ";EndpointSuffix=core.windows.net";
                        return (url_default, cs);
                    }
                    else //The user is not sure. Try reading at the container level. No SAS attribute. 
                    {
                        var url_none = inputUrl;
                        var connString_unknown = connectionString;
                        return (url_none, connString_unknown);
                    }

                case "azure": //if the url is just azure we don't have the additional container to attach + the information is already spread by parmeters.
                    return (inputUrl, connectionString);

                default:
                    throw new Exception("Unsupported protocol for VDS. Please check URL: " + inputUrl);
            }
        }


        /// <summary>
        /// Returns an empty string for blank input. Trailing slashes are trimmed so that
        /// folder-like URLs still show the extension of their last segment.
        /// </summary>
        public static string GetFileExtension(string pathOrUri)
        {
            if (string.IsNullOrWhiteSpace(pathOrUri))
                return string.Empty;

            // Try to parse as URI (handles file://, azure://, s3://, etc.)
            if (Uri.TryCreate(pathOrUri.TrimEnd('/', '\\'), UriKind.Absolute, out var uri))
            {
                // Local files use LocalPath, so a Windows path separator does not hide the
                // extension.
                return Path.GetExtension(uri.IsFile ? uri.LocalPath : uri.AbsolutePath);
            }

            // Fallback for non-URI local paths
            return Path.GetExtension(pathOrUri);
        }

        /// <summary>
        /// The URL of a file in a folder URL: one '/' between the folder and the file name, however
        /// many either side brings.
        /// </summary>
        public static string GetSanitizedPath(string folderUrl, string fileName)
        {
            return folderUrl.TrimEnd('/', '\\') + "/" + fileName.TrimStart('/', '\\');
        }
    }
}
