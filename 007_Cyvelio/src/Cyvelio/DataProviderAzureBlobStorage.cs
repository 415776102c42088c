/*
 * Lists and locates data in an Azure Blob Storage account through a single BlobServiceClient,
 * which the constructor builds from a connection string, an account name and key, or a service SAS
 * URL. The container list is cached after the first successful call. Folder listings, existence
 * checks and signed links go to the service on every call. ListBucketContents delegates to
 * ListBlobs, which walks one hierarchy level with a "/" delimiter and tags each entry as a folder
 * or a blob; ListBucketContents then splits those entries into file items and folder path strings.
 */
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using Cyvelio.Models;
using Microsoft.Extensions.Logging;

namespace Cyvelio;
public class DataProviderAzureBlobStorage : ICloudDataSource
{
    /// <summary>
    /// Set once in the constructor and shared by every listing, lookup and signing call;
    /// per-container clients are derived from it on demand.
    /// </summary>
    private BlobServiceClient blobServiceClient;
    /// <summary>
    /// Cache for GetContainers; it stays null until a listing succeeds.
    /// </summary>
    private List<StorageItem> _containers;
    private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();

    public DataProviderAzureBlobStorage(Cyvelio.Models.AzureConnectionConfig config) : base(config)
    {
        _containers = null;
        switch (config.Method)
        {
            case AzureConnectionConfig.ConnectionMethod.StorageAccountConnectionString:
                this.blobServiceClient = new BlobServiceClient(config.ConnectionString);
                break;
            case AzureConnectionConfig.ConnectionMethod.StorageAccountNameAndKey:
                Uri accountUri = new Uri("https://" + config.AccountName + ".blob.core.windows.net");
                StorageSharedKeyCredential credential = new StorageSharedKeyCredential(config.AccountName, config.AccountKey);
                this.blobServiceClient = new BlobServiceClient(accountUri, credential);
                break;
            case AzureConnectionConfig.ConnectionMethod.SharedAccessSignatureUrl:
                this.blobServiceClient = new BlobServiceClient(new Uri(config.ServiceUrl));
                break;
        }
    }

    public override string URL()
    {
        var uri = blobServiceClient.Uri;
        var scheme = uri.Scheme; // "https"
        var query = uri.Query;   // query string，可能为空string.Empty
        string url = uri.ToString();

        // remove query string
        if (!string.IsNullOrEmpty(query))
        {
            // The query is removed by plain text replacement before the scheme is swapped.
            url = url.Replace(query, string.Empty);
        }

        // replace protocol
        url = url.Replace(scheme + "://", "azure://");

        return url; // azure://example.blob.core.windows.net/
    }

    public override string ConnectionString()
    {
        return Connection.GetConnectionString();
    }

    public override string BuildUrl(StorageItem item)
    {
        // item.URLPath is resolved as a relative reference against the service endpoint URI.
        var fullUri = new Uri(blobServiceClient.Uri, item.URLPath);
        return fullUri.AbsoluteUri;
    }

    public override string URL(StorageItem item)
    {
        return item.URLPath;
    }

    public override string URLProtocol()
    {
        return "https";
    }

    public override List<StorageItem> GetContainers()
    {
        // A failed listing returns null, which is not stored, so the next call queries the service
        // again, while the caller receives an empty list.
        return _containers ?? (_containers = ListContainers()) ?? new List<StorageItem>();
    }

    private List<StorageItem> ListContainers()
    {
        // An empty continuation token starts paging from the first container.
        var continuationToken = "";

        int? pageSizeHint = null; // null means let the service decide the default

        var containerItems = new List<StorageItem>();

        try
        {
            // Pages are fetched lazily as the loops below enumerate them, so a service error can
            // surface mid-iteration and is caught by the handler below.
            var pages = blobServiceClient.GetBlobContainers(
                BlobContainerTraits.Metadata).AsPages(continuationToken, pageSizeHint);

            // Containers carry no size or region here, so every item gets 0 and an empty region.
            int fakeSize = 0;
            string region = string.Empty;
            foreach (var page in pages)
            {
                foreach (var containerItem in page.Values)
                {
                    var bucket = new Bucket(containerItem.Name, region);
                    var item = new StorageItem(
                        StorageItem.ITEM_TYPE.Bucket,
                        bucket,
                        containerItem.Name,
                        fakeSize,
                        region
                    );
                    containerItems.Add(item);
                }
            }
        }
        catch (Azure.RequestFailedException ex)
        {
            _logger.LogError(ex, $"Failed to list Azure containers: {ex.Message}");
            // Null signals failure to GetContainers, which keeps the cache unset.
            return null;
        }
        return containerItems;
    }

    /// <summary>
    /// Returns the immediate children of folder: virtual folders are always returned, blobs only
    /// when objectType is FILE. For folder "data" with blobs data/a.tif and data/sub/b.tif, the
    /// prefix becomes "data/", and the result holds blob data/a.tif and folder data/sub/.
    /// </summary>
    public List<StorageItem> ListBlobs(Bucket bucket, string folder, CloudBrowserDockPaneView.OBJECT_TYPE objectType)
    {

        // normalize folder prefix
        if (folder != string.Empty && !folder.EndsWith("/"))
        {
            // Without the trailing slash the hierarchy listing would match sibling names such as
            // data2/ as well as the contents of data/.
            folder += "/";
        }

        // extract container and blob path from the full URI
        var containerName = bucket.Bucketname;

        var containerClient = this.blobServiceClient.GetBlobContainerClient(containerName);
       
        var allItems = new List<StorageItem>();
        // The "/" delimiter collapses deeper paths into single prefix entries, which gives one
        // level of virtual folder navigation.
        var results = containerClient.GetBlobsByHierarchy(prefix: folder, delimiter: "/");
        var enumerator = results.GetEnumerator();
        string region = string.Empty;

        while (enumerator.MoveNext())
        {
            var item = enumerator.Current;

            if (item.IsPrefix == true)
            {
                // a folder
                var blobSize = 0;
                var storageItem = new StorageItem(
                        StorageItem.ITEM_TYPE.Folder,
                        bucket,
                        item.Prefix,
                        blobSize,
                        region);
                // Item URIs are built through the container client, so a SAS query on the service client
                // stays after the item path.
                string blobUrl = containerClient.GetBlobClient(item.Prefix).Uri.ToString();
                storageItem.URI = blobUrl;
                allItems.Add(storageItem);
            }
            if (objectType == CloudBrowserDockPaneView.OBJECT_TYPE.FILE && item.IsBlob == true)
            {
                // a blob that may end with "/"
                var blob = item.Blob;
                var blobPath = blob.Name;
                // ContentLength is cast directly to long for the item size.
                var blobSize = (long)blob.Properties.ContentLength;
                var storageItem = new StorageItem(StorageItem.ITEM_TYPE.Object, bucket, blobPath, blobSize, region);
                string blobUrl = containerClient.GetBlobClient(blobPath).Uri.ToString();
                storageItem.URI = blobUrl;
                allItems.Add(storageItem);
            }
        }

        return allItems;
    }

    /// <summary>
    /// Turns the mixed list from ListBlobs into file items and folder path strings; when objectType
    /// is not FILE, files is empty.
    /// </summary>
    public override FolderListing ListBucketContents(Bucket container, string prefix, Cyvelio.CloudBrowserDockPaneView.OBJECT_TYPE objectType)
    {
        var blobs = ListBlobs(container, prefix, objectType);
        var folders = blobs.Where(item => item.ItemType == StorageItem.ITEM_TYPE.Folder).ToList();
        var files = blobs.Where(item => item.ItemType == StorageItem.ITEM_TYPE.Object).ToList();
        var folderPaths= folders.Select(item => item.Path).ToList();
        return new FolderListing(container, prefix, files, folderPaths);
    }

    public override bool IsExisting(string url)
    {
        var (containerName, path) = CloudUtils.ParseAzureBlobUrl(url);

        if (string.IsNullOrEmpty(containerName))
            return false;
        if (string.IsNullOrEmpty(path))
            return false;
        // A missing container short-circuits before any blob lookup.
        var containerClient = blobServiceClient.GetBlobContainerClient(containerName);
        if (!containerClient.Exists())
            return false;

        // 检查对象存在
        var blobClient = containerClient.GetBlobClient(path);
        if (blobClient.Exists())
            return true;

        // 检查文件夹,python 代码中有带文件夹前缀的blob，就认为文件夹存在
        var results = containerClient.GetBlobsByHierarchy(
            prefix: path,
            delimiter: null  // 不按分隔符分组
        );

        // The flat listing (null delimiter) counts any blob whose name starts with path, so this
        // is a plain string-prefix match rather than a segment match.
        bool hasItemsUnderPrefix = results.Any();
        if (hasItemsUnderPrefix)
            return true;

        return false;
    }

    public override string GeneratePresignedUrl(string blobUrl, int expirationHours = 1)
    {
        try
        {
            var uri = new Uri(blobUrl);
            // The path is unescaped before splitting, so encoded characters in blob names are
            // restored; the limit of 2 keeps any further slashes inside the blob name.
            var pathParts = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Split('/', 2);
            
            if (pathParts.Length < 2)
            {
                _logger.LogWarning($"Invalid Azure blob URL format: {blobUrl}");
                return null;
            }

            var containerName = pathParts[0];
            var blobPath = pathParts[1];

            var blobClient = blobServiceClient.GetBlobContainerClient(containerName).GetBlobClient(blobPath);

            // In the Azure SDK this is true when the client holds a shared key credential, so
            // clients built from a SAS URL return the input URL unsigned.
            if (blobClient.CanGenerateSasUri)
            {
                var sasBuilder = new BlobSasBuilder
                {
                    BlobContainerName = containerName,
                    BlobName = blobPath,
                    Resource = "b", // blob
                    ExpiresOn = DateTimeOffset.UtcNow.AddHours(expirationHours)
                };
                sasBuilder.SetPermissions(BlobSasPermissions.Read);

                var sasUri = blobClient.GenerateSasUri(sasBuilder);
                _logger.LogInformation($"Generated SAS URL for {blobUrl}, expires in {expirationHours} hour(s)");
                return sasUri.ToString();
            }
            else
            {
                _logger.LogWarning($"Cannot generate SAS token for {blobUrl}. Connection may not support SAS generation.");
                return blobUrl;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to generate presigned URL for {blobUrl}: {ex.Message}");
            return null;
        }
    }
}
