/*
 * Wraps Amazon S3 and S3-compatible storage for browsing, existence checks and presigned download
 * links. One AmazonS3Client is built in the constructor from either a named AWS profile or
 * explicit keys. Calls for a bucket in another region build a temporary client for that region.
 * Bucket discovery is cached after the first call and resolves each bucket's region. An empty
 * location from the service is read as us-east-1. Folder listings use a "/" delimiter with
 * continuation paging. Existence is tested by an object metadata request first, then by a
 * one-level prefix listing.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Amazon.S3;
using Amazon.S3.Model;
using Cyvelio.Models;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;


namespace Cyvelio;

internal struct S3Path
{
    /// <summary>
    /// An explicit parameterless struct constructor gives new S3Path() empty strings instead of
    /// nulls; default(S3Path) still bypasses it and leaves both properties null.
    /// </summary>
    public S3Path()
    {
        BucketName = string.Empty;
        Key = string.Empty;
    }

    public string BucketName { get; set; }
    public string Key { get; set; }
}

/// <summary>
/// AWS S3 and S3-compatible cloud data source with AWS profile/credentials authentication.
/// </summary>
public class DataProviderS3 : ICloudDataSource
{
    /// <summary>
    /// Built once in the constructor from the connection's own region settings; region-specific
    /// clients made later are not stored here.
    /// </summary>
    private AmazonS3Client s3Client;
    /// <summary>
    /// Cache for GetBuckets(); null until the first call.
    /// </summary>
    private List<Bucket> _buckets;
    private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();

    /// AWS S3 client with optional custom endpoint for S3-compatible services.
    /// Supports credential authentication (AWS or S3-compatible).
    public DataProviderS3(AwsConnectionConfig? config) : base(config)
    {
        // Can be null when the connection is not AWS or the credentials or profile cannot be
        // resolved; GetBuckets then logs a warning and returns an empty list.
        s3Client = CreateS3Client();
        _buckets = null;
    }

    public override string URL()
    {
        return "s3://";
    }

    public override string? ConnectionString()
    {
        return null;
    }

    public override string URL(StorageItem item)
    {
        return item.URLPath;
    }
    public override string URLProtocol()
    {
        return "s3";
    }

    public override string BuildUrl(StorageItem item)
    {
        return $"{URLProtocol()}://{item.URLPath}";
    }

    public List<Bucket> GetBuckets()
    {
        // Any non-null result is cached, including an empty or partial list produced after an
        // error, so later calls do not query again.
        return _buckets ?? (_buckets = GetBuckets(s3Client));
    }

    /// <summary>
    /// With a configured bucket, only that bucket is returned; otherwise every bucket visible to
    /// the credentials is listed. Each bucket gets its region from a location request, with an
    /// empty location mapped to us-east-1. Blocking .Result calls wrap failures in an exception
    /// that is logged, and buckets gathered before the failure are still returned.
    /// </summary>
    public List<Bucket> GetBuckets(AmazonS3Client? s3Client)
    {
        List<Bucket> buckets = [];
        if (s3Client is null)
        {
            _logger.LogWarning("Cannot list buckets, please check the aws profile.");
            return buckets;
        }

        AwsConnectionConfig? awsConfig = Connection as AwsConnectionConfig;
        try
        {

            // if bucket is not assigned, list all available buckets for this profile
            if (string.IsNullOrEmpty(awsConfig.BucketName))
            {
                // This costs one location request per bucket in addition to the listing.
                foreach (var s3Bucket in s3Client.ListBucketsAsync().Result.Buckets)
                {
                    string name = s3Bucket.BucketName;

                    // Get/confirm the bucket region
                    GetBucketLocationResponse response = s3Client.GetBucketLocationAsync(name).Result;
                    S3Region region = response.Location.Value;

                    // Note: returns empty string for us-east-1
                    if (region == string.Empty)
                    {
                        region = "us-east-1";
                    }

                    var b = new Bucket()
                    {
                        Bucketname = name,
                        Region = region,
                    };
                    buckets.Add(b);
                }
            }
            else
            {
                // The configured bucket's region gets the same empty-string mapping done above.
                GetBucketLocationResponse response = s3Client.GetBucketLocationAsync(awsConfig.BucketName).Result;
                Bucket b = new Bucket()
                {
                    Bucketname = awsConfig.BucketName,
                    Region = string.IsNullOrEmpty(response.Location.Value) ? "us-east-1" : response.Location.Value,
                };
                buckets.Add(b);
            }

        }
        catch (Exception ex)
        {
            _logger.LogError("Error getting buckets: " + ex.Message + ". It could indicate the provided profile doesnot have permission to list buckets.");
        }
        return buckets;
    }

    /// <summary>
    /// Pages through ListObjectsV2 until the response is no longer truncated. For prefix "data/"
    /// with keys data/, data/a.tif and data/sub/b.tif, files holds data/a.tif, folders holds
    /// data/sub/, and the data/ marker key is dropped because it ends with "/". When objectType is
    /// FOLDER, files are cleared after the whole listing is read. Any failure shows a message box
    /// and returns an empty FolderListing.
    /// </summary>
    public static FolderListing ListBucketContents(IAmazonS3 client, Bucket bucket, string prefix, CloudBrowserDockPaneView.OBJECT_TYPE objectType)
    {
        try
        {
            var request = new ListObjectsV2Request
            {
                BucketName = bucket.Bucketname,
                Prefix = prefix,
                Delimiter = "/" // Optional: group keys by folders
            };

            ListObjectsV2Response response = new ListObjectsV2Response();

            List<StorageItem> files = [];
            List<string> folders = [];

            do
            {
                // Blocks on the async call; each pass sends the same request with the continuation
                // token from the previous page.
                response = client.ListObjectsV2Async(request).Result;

                // listing items
                var validCommonPrefixes = response.CommonPrefixes.Where(cp => cp != "./");

                foreach (string cp in validCommonPrefixes.ToList())
                {
                    folders.Add(cp);
                }

                // List files within the current prefix section
                foreach (S3Object obj in response.S3Objects)
                {
                    // Keys ending in "/" are zero-byte folder markers and are not listed as files.
                    if (!obj.Key.EndsWith("/")) {
                        StorageItem item = new(StorageItem.ITEM_TYPE.Object, bucket, obj.Key, obj.Size, string.Empty);
                        files.Add(item);
                    }

                }
                // Carrying the token forward makes the next request resume where this page ended.
                request.ContinuationToken = response.NextContinuationToken;

            } while (response.IsTruncated);

            if (objectType == Cyvelio.CloudBrowserDockPaneView.OBJECT_TYPE.FOLDER)
                files.Clear();
            
            return new FolderListing(bucket, prefix, files, folders);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message);
            return new FolderListing();
        }
    }

    public override List<StorageItem> GetContainers()
    {
        // Each bucket becomes a Bucket-type item with an empty path and its resolved region.
        return [.. GetBuckets().Select(b => new StorageItem(StorageItem.ITEM_TYPE.Bucket, b, string.Empty, 0, b.Region)) ];
    }

    /// <summary>
    /// S3 needs requests signed for the bucket's region. For a client in eu-west-1 and a bucket in
    /// us-east-1, a fresh us-east-1 client serves this call only and is not kept.
    /// </summary>
    public override FolderListing ListBucketContents(Bucket bucket, string prefix, Cyvelio.CloudBrowserDockPaneView.OBJECT_TYPE objectType)
    {
        // need to recreate the s3client
        var clientRegion = bucket.Region.Value;
        var sessionRegion = s3Client.Config.RegionEndpoint.SystemName;
        AmazonS3Client clientToUse = s3Client;

        if (clientRegion != sessionRegion)
        {
            clientToUse = CreateS3Client(clientRegion);
        }
        return ListBucketContents(clientToUse, bucket, prefix, objectType);
    }

    /// <summary>
    /// Check if a file or folder exists in S3.
    /// </summary>
    /// <param name="s3Key">S3 key to check (bucket/key format)</param>
    /// <returns>True if the file or folder exists, False otherwise</returns>
    public override bool IsExisting(string s3Key)
    {
        // The argument is split into bucket and key; a missing part of either means not existing,
        // with no request sent.
        var (bucketName, key) = CloudUtils.ParseS3Key(s3Key);
        if (string.IsNullOrEmpty(bucketName))
            return false;
        if (string.IsNullOrEmpty(key))
            return false;

        // Check file and dir
        if (DoesObjectExist(bucketName, key))
        {
            return true;
        }
        if (DoesFolderExist(bucketName, key))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Trims trailing delimiters and lists one level under the bare key. For "data/sub/" the
    /// request prefix is "data/sub", which can return common prefixes data/sub/ and data/subway/,
    /// and only data/sub/ satisfies the check.
    /// </summary>
    private bool DoesFolderExist(string bucketName, string folderKey)
    {
        folderKey = folderKey.TrimEnd(CloudBrowserDockPaneView.DELIMITER);
        var request = new Amazon.S3.Model.ListObjectsV2Request
        {
            BucketName = bucketName,
            Prefix = folderKey,
            Delimiter = CloudBrowserDockPaneView.DELIMITER.ToString()
        };

        try
        {
            var response = s3Client.ListObjectsV2Async(request).GetAwaiter().GetResult();
            // Only the common prefix equal to the folder itself counts.
            return response.CommonPrefixes.Any(cp => cp == folderKey + CloudBrowserDockPaneView.DELIMITER);
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // A 404 (for example a missing bucket) means no folder; any other error is logged and
            // also reads as not existing.
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error checking if folder exists: {ex.Message}");
            return false;
        }
    }

    public string GetBucketRegion(string s3Key)
    {
        var (bucketName, _) = CloudUtils.ParseS3Key(s3Key);
        if (string.IsNullOrEmpty(bucketName))
            return string.Empty;

        var getLocationRequest = new Amazon.S3.Model.GetBucketLocationRequest
        {
            BucketName = bucketName
        };
        // No error handling here: failures propagate to the caller, and GeneratePresignedUrl
        // catches them in its outer handler.
        var locationResponse = s3Client.GetBucketLocationAsync(getLocationRequest).GetAwaiter().GetResult();
        // An empty string here means us-east-1.
        return locationResponse.Location.Value;
    }
    /// <summary>
    /// The region of the main client, not of any particular bucket.
    /// </summary>
    public string GetRegion()
    {
        return s3Client.Config.RegionEndpoint.SystemName;
    }

    /// <summary>
    /// Generate a presigned URL for S3 object download access.
    /// </summary>
    /// <param name="s3Url">S3 URL</param>
    /// <param name="expirationHours">Number of hours until URL expires (default: 1)</param>
    /// <returns>Presigned URL valid for the specified expiration time</returns>
    public override string GeneratePresignedUrl(string s3Url, int expirationHours = 1)
    {
        try
        {
            var (bucketName, key) = CloudUtils.ParseS3Key(s3Url);
            if (string.IsNullOrEmpty(bucketName) || string.IsNullOrEmpty(key))
            {
                _logger.LogWarning($"Invalid S3 URL format: {s3Url}");
                return null;
            }

            var bucketRegion = GetBucketRegion(s3Url); 

            // An empty bucket location means us-east-1
            if (string.IsNullOrEmpty(bucketRegion))
                bucketRegion = "us-east-1";

            // Create the appropriate client for that region
            AmazonS3Client clientToUse;

            if (bucketRegion == s3Client.Config.RegionEndpoint?.SystemName)
            {
                // Use the current client
                clientToUse = s3Client;
            }
            else
            {
                // Create a new client for the bucket's specific region
                clientToUse = CreateS3Client(bucketRegion);
                // Client creation returns null for non-AWS connections, missing credentials or an
                // unresolved profile; the main client is then used instead.
                if (clientToUse == null)
                {
                    _logger.LogWarning($"Could not create S3 client for region: {bucketRegion}");
                    clientToUse = s3Client; // Fall back to current client
                }
            }

            var request = new GetPreSignedUrlRequest
            {
                BucketName = bucketName,
                Key = key,
                Verb = HttpVerb.GET,
                Expires = DateTime.UtcNow.AddHours(expirationHours)
            };

            string presignedUrl = clientToUse.GetPreSignedURL(request);
            _logger.LogInformation($"Generated presigned URL for {s3Url}, expires in {expirationHours} hour(s)");
            return presignedUrl;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to generate presigned URL for {s3Url}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Uses a metadata-only request so the object body is never downloaded. A 404 means absent;
    /// other errors such as denied access are logged and also return false.
    /// </summary>
    private bool DoesObjectExist(string bucketName, string objectKey)
    {
        var request = new Amazon.S3.Model.GetObjectMetadataRequest
        {
            BucketName = bucketName,
            Key = objectKey
        };

        try
        {
            s3Client.GetObjectMetadataAsync(request).GetAwaiter().GetResult();
            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error checking if object exists: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Create an AmazonS3Client according to the configured connection method,
    /// either from a named AWS profile or from explicit credentials.
    /// Returns null if the connection is not an AWS connection or the client cannot be created.
    /// </summary>
    /// <returns><see cref="AmazonS3Client"/> object</returns>
    private AmazonS3Client? CreateS3Client(string region = null)
    {
        AwsConnectionConfig? awsConfig = Connection as AwsConnectionConfig;
        if (awsConfig == null)
            return null;

        switch (awsConfig.ConnectionMethod)
        {
            case AwsConnectionMethod.Profile:
                return BuildFromProfile(awsConfig, region);

            case AwsConnectionMethod.Credentials:
                // Without a region argument, credential connections use the configured region.
                return BuildFromCredentials(awsConfig, region);


            default:
                return null;
        }
    }

    /// <summary>
    /// Needs both key parts, or returns null. A session token selects temporary session
    /// credentials. The region is the argument, else the configured one; if both are empty, the
    /// SDK's own region lookup applies.
    /// </summary>
    private AmazonS3Client? BuildFromCredentials(AwsConnectionConfig awsCfg, string region = null)
    {
        if (string.IsNullOrEmpty(awsCfg.AccessKeyId) || string.IsNullOrEmpty(awsCfg.SecretAccessKey))
            return null;

        AWSCredentials credentials;
        if (!string.IsNullOrEmpty(awsCfg.SessionToken))
        {
            credentials = new SessionAWSCredentials(awsCfg.AccessKeyId, awsCfg.SecretAccessKey, awsCfg.SessionToken);
        }
        else
        {
            credentials = new BasicAWSCredentials(awsCfg.AccessKeyId, awsCfg.SecretAccessKey);
        }

        // Optional region: the one asked for, else the configured one
        if (string.IsNullOrEmpty(region))
            region = awsCfg.Region;
        if (!string.IsNullOrEmpty(region))
        {
            return new AmazonS3Client(credentials, RegionEndpoint.GetBySystemName(region));
        }

        return new AmazonS3Client(credentials);
    }

    /// <summary>
    /// Credentials come from the SDK profile store chain by profile name; an unknown profile gives
    /// null. With no region argument the profile's region is used, then the SDK default lookup,
    /// whose failure is logged and gives null. An explicit region is used as given.
    /// </summary>
    private AmazonS3Client? BuildFromProfile(AwsConnectionConfig awsCfg, string region = null)
    {
        var chain = new CredentialProfileStoreChain();
        if (!chain.TryGetAWSCredentials(awsCfg.Profile, out var credentials))
            return null;

        // if region = null, get region from the profile. if none in profile, try to determine region from additional sources
        if (region is null)
        {
            if (chain.TryGetProfile(awsCfg.Profile, out var profile))
            {
                var regionEndpoint = profile.Region;
                if (regionEndpoint != null)
                    return new AmazonS3Client(credentials, regionEndpoint);
            }

            try
            {
                return new AmazonS3Client(credentials);
            }
            catch (Exception ex) 
            {
                _logger.LogError(ex, "Error creating S3 client: " + ex.Message + ". Please specify the region in the aws profile/credentials.");
            }
        }
        else // use the specified region
        {
            var regionEndpoint = RegionEndpoint.GetBySystemName(region);
            if (regionEndpoint is null)
                return null;

            return new AmazonS3Client(credentials, regionEndpoint);
        }
        return null;
    }

    /// <summary>
    /// For FOLDER, returns a new collection that keeps only folders and buckets; for any other
    /// type, the same collection instance is returned unchanged.
    /// </summary>
    internal static ObservableCollection<StorageItem> FilterStorageItemsByType(ObservableCollection<StorageItem> items, CloudBrowserDockPaneView.OBJECT_TYPE objectType)
    {
        if (objectType == Cyvelio.CloudBrowserDockPaneView.OBJECT_TYPE.FOLDER)
        {
            return [.. items.Where(item => item.ItemType == StorageItem.ITEM_TYPE.Folder || item.ItemType == StorageItem.ITEM_TYPE.Bucket)];
        }
        return items;
    }
}
