using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using Cyvelio.Models;
using Microsoft.Extensions.Logging;


namespace Cyvelio;

/// <summary>
/// Data provider for Azure Blob containers using SAS tokens.
/// </summary>
class DataProviderAzureBlobContainer : ICloudDataSource
{
    private readonly BlobContainerClient _containerClient;
    private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();

    /// <summary>
    /// Create a data provider for Azure Blob Container with SAS authentication.
    /// </summary>
    /// <param name="config">Contains SasUrl and optional instance name</param>
    public DataProviderAzureBlobContainer(AzureBlobContainerConnectionConfig config) : base(config)
    {
        // The SAS URL carries both the container address and its token, so every call through this
        // client is limited to that one container and to whatever rights the token grants.
        _containerClient = new BlobContainerClient(new Uri(config.SasUrl));
    }

    /// <summary>
    /// Get list of containers accessible with this SAS context.
    /// For SAS-based access to a specific container, this returns the container from the SAS URL.
    /// </summary>
    /// <returns>List of StorageItems representing the container</returns>
    public override List<StorageItem> GetContainers()
    {
        if (Connection is not AzureBlobContainerConnectionConfig containerConfig)
        {
            return [];
        }

        // For SAS authentication with a specific container context,
        // we return the container name from the SAS URL
        var containerName = containerConfig.ContainerName;

        // The region is left empty because a container reached by SAS link has no region to report
        // here.
        var bucket = new Bucket(containerName, string.Empty);
        var containerItem = new StorageItem(
            StorageItem.ITEM_TYPE.Bucket,
            bucket,
            containerName,
            0,
            ""
        );
        return [containerItem];
    }

    /// <summary>
    /// List blobs and virtual folders in a specific container with optional prefix filter.
    /// Uses hierarchy listing to show immediate children only (virtual folder navigation).
    /// </summary>
    /// <param name="bucket">The bucket containing the container</param>
    /// <param name="prefix">Optional prefix to filter results</param>
    /// <param name="objectType">Type of object to filter (Folder or Object)</param>
    /// <returns>Folder listing with blobs and folders</returns>
    public override FolderListing ListBucketContents(Bucket bucket, string prefix, Cyvelio. CloudBrowserDockPaneView.OBJECT_TYPE objectType)
    {
        // Normalize prefix: ensure it ends with "/" if not empty
        var normalizedPrefix = prefix;
        // Without the trailing slash, a prefix such as "logs" would also match siblings like
        // "logs2/" instead of listing only the contents of "logs/".
        if (normalizedPrefix != string.Empty && !normalizedPrefix.EndsWith("/"))
        {
            normalizedPrefix += "/";
        }

        List<StorageItem> files = [];
        List<StorageItem> folders = [];


        try
        {

            // Use hierarchy navigation to get both blobs and virtual folders
            var hierarchy = _containerClient.GetBlobsByHierarchy(
                prefix: normalizedPrefix,
                delimiter: "/"
            );

            // With delimiter "/", each entry is either a blob directly under the prefix or a
            // virtual folder prefix that stands for everything deeper.
            foreach (var item in hierarchy)
            {
                if (item.IsPrefix)
                {
                    // This is a virtual folder
                    var folderItem = new StorageItem(
                        StorageItem.ITEM_TYPE.Folder,
                        bucket,
                        item.Prefix,  // Full path including trailing "/"
                        0,
                        "");
                    folders.Add(folderItem);
                }
                else
                {
                    // This is a blob
                    var blob = item.Blob;
                    // ContentLength can be null on a listed blob, and the size is then reported as
                    // 0.
                    var blobSize = blob.Properties.ContentLength ?? 0L;

                    var storageItem = new StorageItem(
                        StorageItem.ITEM_TYPE.Object,
                        bucket,
                        blob.Name,
                        blobSize,
                        string.Empty);
                    files.Add(storageItem);
                }
            }

            var folderPaths = folders.Select(item => item.Path).ToList();
            // The listing keeps the prefix as the caller passed it, not the normalized one, so
            // callers see their own input echoed back.
            return new FolderListing(bucket, prefix, files, folderPaths);
        }
        catch (Azure.RequestFailedException ex)
        {
            // A failed request is shown to the user and turned into an empty listing rather than
            // passed on as an exception.
            ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(ex.Message);
            return new FolderListing(bucket, prefix, [], []);
        }
    }

    /// <summary>
    /// Get the base URL for the container (for Azure blob containers).
    /// </summary>
    /// <returns>Empty string as containers are container-specific with SAS</returns>
    public override string URL()
    {
        return "";
    }

    /// <summary>
    /// Get the full URL for a storage item.
    /// </summary>
    /// <param name="item">The storage item</param>
    /// <returns>The URL path of the item</returns>
    public override string URL(StorageItem item)
    {
        return item.URLPath;
    }

    /// <summary>
    /// Get the protocol for Azure blob storage.
    /// </summary>
    /// <returns>"https" for Azure blob containers</returns>
    public override string URLProtocol()
    {
        return "https";
    }

    /// <summary>
    /// Get the connection string representation for this data source.
    /// </summary>
    /// <returns>Connection string from the ICloudConnectionConfig</returns>
    public override string ConnectionString()
    {
        return Connection.GetConnectionString();
    }

    /// <summary>
    /// Build the full Azure Blob Storage URL for a storage item.
    /// </summary>
    /// <param name="item">The storage item</param>
    /// <returns>The full HTTPS URL for the item</returns>
    public override string BuildUrl(StorageItem item)
    {
        // Uri combining is relative to the container URI, so a relative path resolves inside it
        // and the SAS query on the base is dropped; an absolute or slash-leading path would
        // replace the container path.
        var fullUri = new Uri(_containerClient.Uri, item.URLPath);
        return fullUri.AbsoluteUri;
    }

    public override bool IsExisting(string url)
    {
        var (containerName, path) = CloudUtils.ParseAzureBlobUrl(url);

        if (string.IsNullOrEmpty(containerName))
            return false;
        if (string.IsNullOrEmpty(path))
            return false;


        // 确保容器匹配
        if (!string.Equals(containerName, _containerClient.Name))
            return false;

        // 检查对象存在
        var blobClient = _containerClient.GetBlobClient(path);
        // An exact blob match is checked first, so the prefix listing below only runs when the
        // path is not a single blob.
        if (blobClient.Exists())
            return true;

        // 检查文件夹（有以 path 开头的 blob）
        var results = _containerClient.GetBlobsByHierarchy(
            prefix: path,
            delimiter: null  // 不按分隔符分组
        );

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
            var blobPath = uri.AbsolutePath.TrimStart('/');
            // The blob URL path may or may not begin with the container name, so it is stripped
            // only when present; "/box/a/b.tif" in container "box" becomes "a/b.tif".
            var containerName = _containerClient.Name;
            
            // Remove container name from path if present
            if (blobPath.StartsWith(containerName + "/"))
            {
                blobPath = blobPath.Substring(containerName.Length + 1);
            }
            
            var blobClient = _containerClient.GetBlobClient(blobPath);

            // CanGenerateSasUri is true only when the client holds an account key; a client built
            // from a SAS URL cannot sign new tokens.
            if (blobClient.CanGenerateSasUri)
            {
                // The token grants read access to that one blob and expires expirationHours from
                // now in UTC.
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
                _logger.LogWarning($"Cannot generate SAS token for {blobUrl}. Connection may already be a SAS URL.");
                // The unsigned input URL is returned so callers still get a usable address when
                // signing is not possible.
                return blobUrl;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to generate presigned URL for {blobUrl}: {ex.Message}");
            // Any parse or signing error yields null, so callers must handle a null result.
            return null;
        }
    }
}
