using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Cyvelio.Models;

namespace Cyvelio.Tests;

/// <summary>
/// The data providers, built from their connections by DataProviderFactory as the cloud browser
/// does, against the local storage emulators that .ci/emulators.sh starts (s3rver for S3, azurite
/// for Azure Blob storage); .ci/run or StorageEmulators sets the variables read below.
/// </summary>
public partial class CloudTests
{
    private const string Sample = "seismic volume bytes";

    private static string Emulator(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} is not set: the storage emulators are not started.");

    private static AwsConnectionConfig S3Connection() => AwsConnectionConfig.BuildFromCredentials(Guid.NewGuid(), "emulator",
        Emulator("CYVELIO_S3_ACCESS_KEY"), Emulator("CYVELIO_S3_SECRET_KEY"), "us-east-1");

    /// <summary>
    /// Puts a bucket with objects at the top, in a folder and in a subfolder, and the given files
    /// at the top.
    /// </summary>
    private static string MakeBucket(AwsConnectionConfig config, params string[] files)
    {
        var bucket = $"cyvelio-{Guid.NewGuid():N}";
        using var client = new AmazonS3Client(new BasicAWSCredentials(config.AccessKeyId, config.SecretAccessKey),
            Amazon.RegionEndpoint.USEast1);
        client.PutBucketAsync(bucket).GetAwaiter().GetResult();
        foreach (var key in new[] { "readme.txt", "volumes/a.vds", "volumes/deep/b.vds" })
            client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = Sample, UseChunkEncoding = false }).GetAwaiter().GetResult();
        foreach (var file in files)
            client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = Path.GetFileName(file), FilePath = file, UseChunkEncoding = false }).GetAwaiter().GetResult();
        return bucket;
    }

    private static string MakeContainer(AzureConnectionConfig config)
    {
        var container = $"cyvelio-{Guid.NewGuid():N}";
        var client = new BlobServiceClient(config.GetConnectionString()).GetBlobContainerClient(container);
        client.Create();
        foreach (var name in new[] { "readme.txt", "volumes/a.vds", "volumes/deep/b.vds" })
            client.GetBlobClient(name).Upload(BinaryData.FromString(Sample));
        return container;
    }

    /// <summary>
    /// Listing a bucket's prefixes (ListBucketContents) shows its errors in a WPF message box, so
    /// it cannot run here; the folder and object look-ups below go through the same client.
    /// </summary>
    [Fact]
    public void S3ConnectionListsBucketsAndFindsObjectsAndFolders()
    {
        var config = S3Connection();
        var name = MakeBucket(config);

        var provider = DataProviderFactory.BuildDataProvider(config);
        var bucketItem = Assert.Single(provider.GetContainers(), c => c.GetContainer().Bucketname == name);
        Assert.Equal(StorageItem.ITEM_TYPE.Bucket, bucketItem.ItemType);
        Assert.Equal("us-east-1", bucketItem.Region);

        Assert.True(provider.IsExisting($"s3://{name}/volumes/a.vds"));
        Assert.True(provider.IsExisting($"s3://{name}/volumes/deep/"));
        Assert.False(provider.IsExisting($"s3://{name}/volumes/de"));
        Assert.False(provider.IsExisting($"s3://{name}/volumes/c.vds"));
    }

    /// <summary>
    /// The URL is signed for https, as for AWS; s3rver serves http, and the signature does not
    /// cover the scheme.
    /// </summary>
    [Fact]
    public void S3PresignedUrlDownloadsTheObject()
    {
        var config = S3Connection();
        var name = MakeBucket(config);
        var provider = DataProviderFactory.BuildDataProvider(config);
        var item = new StorageItem(StorageItem.ITEM_TYPE.Object, new Bucket(name, "us-east-1"), "volumes/a.vds", Sample.Length, "us-east-1");

        var url = provider.GeneratePresignedUrl(provider.BuildUrl(item));

        Assert.NotNull(url);
        using var http = new HttpClient();
        Assert.Equal(Sample, http.GetStringAsync(new UriBuilder(url) { Scheme = "http" }.Uri).GetAwaiter().GetResult());
    }

    [Fact]
    public void AzureContainerSasConnectionListsPrefixes()
    {
        var account = AzureAccount();
        var name = MakeContainer(account);
        var sasUrl = new BlobServiceClient(account.GetConnectionString()).GetBlobContainerClient(name)
            .GenerateSasUri(BlobContainerSasPermissions.Read | BlobContainerSasPermissions.List, DateTimeOffset.UtcNow.AddHours(1));

        var provider = DataProviderFactory.BuildDataProvider(new AzureBlobContainerConnectionConfig(Guid.NewGuid(), "box", sasUrl.ToString()));

        var volumes = provider.ListBucketContents(new Bucket(name, string.Empty), "volumes", CloudBrowserDockPaneView.OBJECT_TYPE.FILE);
        Assert.Equal(new[] { "volumes/deep/" }, volumes.folders);
        Assert.Equal(new[] { "volumes/a.vds" }, volumes.objects.Select(o => o.Path));
    }
}
