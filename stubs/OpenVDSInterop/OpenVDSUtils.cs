// Stand-in for the native C++/CLI OpenVDS helper OpenVDSInterop.OpenVDSUtils: copies a VDS volume.
// A volume is one plain file (VdsFile.cs); in cloud storage it is one object under the volume's key.
// Local paths and file:// URLs are copied on disk; s3:// URLs go through the AWS SDK and azure:// and
// azureSAS:// URLs through the Azure SDK, reached with the OpenVDS connection string the caller
// passes (AccessKeyId, SecretKey, Region, SessionToken for S3; a storage account connection string
// for azure://; Suffix=?<SAS token> for azureSAS://).
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Azure.Storage.Blobs;

namespace OpenVDSInterop;

public class RunningResult
{
    public bool isSuccess { get; set; }
    public string errorOrResult { get; set; } = "";
}

public static class OpenVDSUtils
{
    public static RunningResult VdsCopy(string source, string target, string sourceConnection, string targetConnection)
    {
        var temp = Path.GetTempFileName();
        try
        {
            var from = PlainVolumeFile.LocalPath(source);
            if (from == null)
            {
                Download(source, sourceConnection, temp);
                from = temp;
            }
            // Opening checks that the source is a VDS volume before anything is written.
            VdsFile.Open(from);
            var to = PlainVolumeFile.LocalPath(target);
            if (to != null)
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(to));
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.Copy(from, to, true);
            }
            else
            {
                Upload(from, target, targetConnection);
            }
            return new RunningResult { isSuccess = true, errorOrResult = to ?? target };
        }
        catch (Exception e)
        {
            return new RunningResult { isSuccess = false, errorOrResult = e.GetBaseException().Message };
        }
        finally
        {
            File.Delete(temp);
        }
    }

    private static void Download(string url, string connection, string path)
    {
        if (IsS3(url))
        {
            var (bucket, key) = Split(url);
            using var client = S3Client(connection);
            using var response = client.GetObjectAsync(bucket, key).GetAwaiter().GetResult();
            using var file = File.Create(path);
            response.ResponseStream.CopyTo(file);
        }
        else
        {
            AzureBlob(url, connection).DownloadTo(path);
        }
    }

    private static void Upload(string path, string url, string connection)
    {
        if (IsS3(url))
        {
            var (bucket, key) = Split(url);
            using var client = S3Client(connection);
            client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, FilePath = path, UseChunkEncoding = false })
                .GetAwaiter().GetResult();
        }
        else
        {
            AzureBlob(url, connection).Upload(path, overwrite: true);
        }
    }

    private static bool IsS3(string url) => url.StartsWith("s3://", StringComparison.OrdinalIgnoreCase);

    /// <summary>scheme://first/rest: the bucket or container (or host) and the key after it.</summary>
    private static (string first, string rest) Split(string url)
    {
        var path = url.Substring(url.IndexOf("://", StringComparison.Ordinal) + 3);
        var slash = path.IndexOf('/');
        if (slash <= 0 || slash == path.Length - 1)
            throw new ArgumentException($"{url} names no object.");
        return (path.Substring(0, slash), path.Substring(slash + 1));
    }

    /// <summary>The key=value pairs of a connection string (a value may hold '=').</summary>
    private static Dictionary<string, string> Options(string connection)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in (connection ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = part.IndexOf('=');
            if (equals > 0)
                options[part.Substring(0, equals).Trim()] = part.Substring(equals + 1);
        }
        return options;
    }

    /// <summary>Keys from the connection string, else the SDK's own credential chain (the default profile).</summary>
    private static AmazonS3Client S3Client(string connection)
    {
        var options = Options(connection);
        var config = new AmazonS3Config();
        if (options.TryGetValue("Region", out var region) && !string.IsNullOrEmpty(region))
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(region);
        if (options.TryGetValue("AccessKeyId", out var id) && options.TryGetValue("SecretKey", out var secret))
        {
            AWSCredentials credentials = options.TryGetValue("SessionToken", out var token)
                ? new SessionAWSCredentials(id, secret, token)
                : new BasicAWSCredentials(id, secret);
            return new AmazonS3Client(credentials, config);
        }
        return new AmazonS3Client(config);
    }

    private static BlobClient AzureBlob(string url, string connection)
    {
        var (first, rest) = Split(url);
        if (url.StartsWith("azureSAS://", StringComparison.OrdinalIgnoreCase))
        {
            // azureSAS://host/container/blob: the SAS token comes as the connection's suffix.
            Options(connection).TryGetValue("Suffix", out var suffix);
            return new BlobClient(new Uri($"https://{first}/{rest}{suffix}"));
        }
        if (url.StartsWith("azure://", StringComparison.OrdinalIgnoreCase))
            return new BlobContainerClient(connection, first).GetBlobClient(rest);
        throw new NotSupportedException($"{url}: only local paths, s3://, azure:// and azureSAS:// URLs are supported.");
    }
}
