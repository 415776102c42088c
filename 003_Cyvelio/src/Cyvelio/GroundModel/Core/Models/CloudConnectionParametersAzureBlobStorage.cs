/*
 * Holds an Azure connection method and connection string, plus static helpers that work out what
 * kind of credential a connection string carries. GetConnectionStringType checks for keys in a
 * fixed order through GetValueFromConnectionString. Only when neither key is present does it probe
 * the URL anonymously through CheckPublicAccess. The helpers share no state and can be called
 * without an instance.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Specialized;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio.GroundModel.Core.Models
{
    public class CloudConnectionParametersAzureBlobStorage
    {
        public enum AZURE_CONNECTION_METHOD { USE_DEFAULT, CONNECTION_STRING }

        public AZURE_CONNECTION_METHOD ConnectionMethod = AZURE_CONNECTION_METHOD.USE_DEFAULT;

        public string AzureConnectionString;

        public CloudConnectionParametersAzureBlobStorage(AZURE_CONNECTION_METHOD connectionMethod, string connectionString)
        {
            this.ConnectionMethod = connectionMethod;
            this.AzureConnectionString = connectionString;
        }

        /// <summary>
        /// Splits the URL path into a container (first segment) and a blob path (the rest). For
        /// example, /data/survey/a.segy gives container data and blob path survey/a.segy, and a
        /// path with one segment gives an empty blob path. The client has no credentials, so it
        /// succeeds only for anonymously readable content. It returns true if the exact blob exists
        /// or if any item is listed under that prefix. Any exception, including a malformed URL,
        /// yields false.
        /// </summary>
        private static bool CheckPublicAccess(string url)
        {
            try
            {
                var uri = new Uri(url);
                string[] segments = uri.AbsolutePath.TrimStart('/').Split('/');
                string containerName = segments[0];
                string blobPath = string.Join("/", segments, 1, segments.Length - 1);

                BlobServiceClient blobServiceClient = new BlobServiceClient(new Uri($"https://{uri.Host}"));
                BlobContainerClient container = blobServiceClient.GetBlobContainerClient(containerName);

                // Check if it's a single blob
                if (container.GetBlobClient(blobPath).Exists())
                {
                    return true;
                }

                // List blobs under provided folder
                var blobs = container.GetBlobsByHierarchy(prefix: blobPath, delimiter: "/");
                // The first listed item is enough to prove access, so the loop returns at once.
                foreach (var blob in blobs)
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

        /// <summary>
        /// Order decides the result: a BlobEndpoint value means SAS, else an AccountName value
        /// means KEY, else a successful anonymous probe means PUBLIC. A null connection string
        /// skips both key checks and goes straight to the network probe.
        /// </summary>
        public static CONNECTION_STRING_TYPE GetConnectionStringType(string url, string connectionString)
        {
            // if connection string is not empty, check if it contains the word "BlobEndpoint"
            if (GetValueFromConnectionString(connectionString, AZURE_CONNECTION_STRING_KEY.BlobEndpoint) != null)
            {
                return CONNECTION_STRING_TYPE.SAS;
            }
            else if (GetValueFromConnectionString(connectionString, AZURE_CONNECTION_STRING_KEY.AccountName) != null)
            {
                return CONNECTION_STRING_TYPE.KEY;
            }
            else if (CheckPublicAccess(url))
            {
                return CONNECTION_STRING_TYPE.PUBLIC;
            }
            return CONNECTION_STRING_TYPE.UNKNOWN;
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
        public enum CONNECTION_STRING_TYPE
        {
            PUBLIC,
            KEY,
            SAS,
            UNKNOWN
        }
        /// <summary>
        /// Splits on ';' and returns the first segment whose text contains the key name anywhere,
        /// with the text key= removed. For example, AccountName=abc;AccountKey=xyz with key
        /// AccountName gives abc. It returns null for a null string or when no segment matches.
        /// </summary>
        public static string GetValueFromConnectionString(string connectionString, AZURE_CONNECTION_STRING_KEY key)
        {
            // if connection string is null
            if (connectionString == null)
            {
                return null;
            }
            var keyString = key.ToString();
            var keyList = connectionString.Split(";").ToList();
            foreach (string str in keyList)
            {
                if (str.Contains(keyString))
                {
                    return str.Replace(keyString + "=", string.Empty);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the SharedAccessSignature entry through the same substring lookup.
        /// </summary>
        private static string GetSharedAccessSignatureFromConnectionString(string connectionString)
        {
            return GetValueFromConnectionString(connectionString, AZURE_CONNECTION_STRING_KEY.SharedAccessSignature);
        }
    }
}
