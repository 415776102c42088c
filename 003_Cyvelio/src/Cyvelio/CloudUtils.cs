/*
 * Turns storage locations given as file, s3, https or azure URLs into the path and
 * connection-string pairs that a VDS reader takes, and helps pick a saved cloud connection for a
 * URL. BuildVdsUrlAndConnectionString dispatches on the URI scheme. For https addresses it asks
 * CloudConnectionParametersAzureBlobStorage what kind of credential the connection string carries
 * before choosing the azure or azureSAS path form. The other helpers are stateless string parsers
 * that can be called in any order. Most of them return null values, false or a fallback name
 * instead of throwing on URLs they do not recognise.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Amazon;
using Amazon.S3;
using Azure;
using Azure.Core;
using Azure.Storage;
using Azure.Storage.Blobs;
using Cyvelio.GroundModel.Core.Models;
using Cyvelio.Models;

namespace Cyvelio
{
    public static class CloudUtils
    {
        public static bool AzureSupported()
        {
            // Always supported, no need for #if etc.
            return true;
        }

        public static string ExtractNameFromPathOrUrl(string url)
        {
            // Remove any trailing slashes and extract the name data.vds from the path

            if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                var components = url.Split("/");
                components = Array.FindAll(components, s => !string.IsNullOrWhiteSpace(s));
                // When no non-blank segment is left, a fixed name is used instead.
                if (components.Length == 0)
                {
                    return "unnamed.vds";
                }
                return Path.GetFileNameWithoutExtension(components.Last()) + ".vds";
            }
            else
            {
                return Path.GetFileName(url);
            }
        }

        /// <summary>
        /// The input must be an absolute URI, since new Uri throws otherwise. For file and s3
        /// inputs a null or empty connection string becomes an empty string.
        /// </summary>
        public static (string path, string connection_string) BuildVdsUrlAndConnectionString(
            string inputUrl, string connectionString)
        {
            if (!AzureSupported())
            {
                if (inputUrl.Contains("blob.core.windows.net") || inputUrl.Contains("blob.storage.azure.net"))
                {
                    throw new Exception("Trying to read Azure url, but Azure is not supported.");
                }
            }

            string path;
            string connection;
            Uri uri = new Uri(inputUrl);
            string protocol = uri.Scheme;
            switch (protocol)
            {
                case @"file":
                    path = uri.LocalPath;
                    connection = string.IsNullOrEmpty(connectionString) ? "" : connectionString;
                    break;
                case @"s3":
                    path = inputUrl.TrimEnd('/');
                    connection = string.IsNullOrEmpty(connectionString) ? "" : connectionString;
                    break;
                case @"https":
                    // this links to an azure dataset, we need to extract: the account name, container name and virtual file path
                    var ss = uri.AbsolutePath.TrimStart('/').Split('/');
                    string container_name = ss[0];
                    string virtual_path = string.Join("/", ss, 1, ss.Length - 1);
                    var authType = CloudConnectionParametersAzureBlobStorage.GetConnectionStringType(inputUrl, connectionString);
                    switch (authType)
                    {
                        case CloudConnectionParametersAzureBlobStorage.CONNECTION_STRING_TYPE.SAS:
                            string sharedAccessSignature_value = CloudConnectionParametersAzureBlobStorage.GetValueFromConnectionString(connectionString, CloudConnectionParametersAzureBlobStorage.AZURE_CONNECTION_STRING_KEY.SharedAccessSignature);
                            path = $"azureSAS://{uri.Host}/{container_name}/{virtual_path}".TrimEnd('/');
                            connection = $"Suffix=?{sharedAccessSignature_value}";
                            break;
                        case CloudConnectionParametersAzureBlobStorage.CONNECTION_STRING_TYPE.KEY:
                            path = "azure://" + container_name + "/" + virtual_path;
                            path = path.TrimEnd('/');
                            connection = connectionString;
                            break;
                        case CloudConnectionParametersAzureBlobStorage.CONNECTION_STRING_TYPE.NONE:
                            // try to guess the connection from the url (to catch public files)
                            path = "azure://" + container_name + "/" + virtual_path;
                            path = path.TrimEnd('/');
                            // The account is taken as the first host label, e.g. myacct from
                            // myacct.blob.core.windows.net, and the connection string built here
                            // carries no key.
                            string account_name_guess = uri.Host.Split('.')[0];
                            connection = $"DefaultEndpointsProtocol=https;AccountName={account_name_guess};EndpointSuffix=core.windows.net";
                            break;
                        default:
                            // fallback - just send the connection and path through and hope for the best
                            path = inputUrl;
                            connection = connectionString;
                            break;
                    }
                    break;
                case @"azure":
                    // special case for testing purposes when interacting with a local mock type connection
                    return (inputUrl, connectionString);
                default:
                    // Any other scheme, such as http, ends here.
                    throw new Exception("Unsupported protocol.");
            }

            return (path, connection);
        }

        /// <summary>
        /// Returns the first saved connection whose provider matches the scheme: file maps to
        /// Local, s3 to AWS, and https to either Azure provider. An empty collection, a relative or
        /// malformed URL, an unknown scheme or no match all give null.
        /// </summary>
        public static ICloudConnectionConfig GuessCloudConnectionConfigFromUrl(string url, ObservableCollection<ICloudConnectionConfig> connections)
        {
            if (connections.Count == 0) { return null; }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri == null)
            {
                return null;
            }

            switch (uri.Scheme)
            {
                case "file": // standard for local file and network drive paths
                    return connections.FirstOrDefault(c => c.Provider == CloudProvider.Local);
                case "s3":
                    return connections.FirstOrDefault(c => c.Provider == CloudProvider.AWS);
                case "https":
                    return connections.FirstOrDefault(c => c.Provider == CloudProvider.Azure | c.Provider == CloudProvider.AzureBlobContainer);
                default:
                    return null;
            }
        }

        /// <summary>
        /// True only when the string parses as an absolute URI with the file scheme; null, empty
        /// and relative inputs give false.
        /// </summary>
        public static bool IsLocalFileSystem(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            bool validUri = Uri.TryCreate(url, UriKind.Absolute, out Uri? result);
            if (validUri && result != null && result.Scheme == Uri.UriSchemeFile)
            {
                return true;
            }
            return false;
        }

        public static (string? accountName, string? path) ParseS3Key(string s3Key)
        {
            // Remove the 's3://' prefix
            if (s3Key.StartsWith("s3://"))
            {
                s3Key = s3Key.Substring(5);
            }
            else
            {
                return (null, null);
            }

            // Find the first slash in the remaining string
            int firstSlashIndex = s3Key.IndexOf('/');

            // If there is no slash or the slash is the first character, return null
            if (firstSlashIndex == -1 || firstSlashIndex == 0)
            {
                return (null, null);
            }

            // Split the string at this slash
            string? bucketName = s3Key.Substring(0, firstSlashIndex);
            string? pathName = s3Key.Substring(firstSlashIndex + 1);

            return (bucketName, pathName);
        }

        public static (string accountName, string containerName) ParseAzureBlobUrl(string url)
        {
            var urlComponents = url.Split('/');
            if (urlComponents.Length < 5 || !url.StartsWith("https://") || !url.Contains(".blob.core.windows.net/"))
            {
                return (null, null);
            }

            var accountName = urlComponents[3];
            var containerName = string.Join("/", urlComponents, 4, urlComponents.Length - 4);

            return (accountName, containerName);
        }
    }
}
