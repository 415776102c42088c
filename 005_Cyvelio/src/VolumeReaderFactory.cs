using Cyvelio.OpenVds;
using Cyvelio.Services;
using Cyvelio.VolumeReader;
using OpenZGY;

namespace Cyvelio;

/// <summary>
///Used to create a volume reader based on the url. It looks up the connection string using the cloud lookup service. 
/// </summary>
public class VolumeReaderFactory
{
    /// <summary>
    /// The cache is shared by all callers and keyed by volume URI, so the first reader type and
    /// connection string used for a URI win until it expires or is closed.
    /// </summary>
    private static CacheService<string, VolumeReader.VolumeReader>? _volumeReaderCache;

    /// <summary>
    ///     Creates VolumeReader. Worked out if .vds or .zgy based on the volumeUrl.
    ///     Also determines the connection string.
    /// </summary>
    /// <param name="url">E.g. "thisstorageaccountsurl.com/volumecollection/somevolumename.zgy"</param>
    /// <returns></returns>
    public static VolumeReader.VolumeReader CreateVolumeReaderFromURL(string url)
    {
        // Throws if url is not an absolute URI. File URIs are reduced to a local path so that the
        // readers get a plain filesystem path.
        var uri = new Uri(url);

        var volumefilePath = url;
        if (uri.Scheme == Uri.UriSchemeFile)
            volumefilePath = uri.LocalPath;

        // The check is an ordinal suffix match on "zgy", so "a.ZGY" is opened as VDS. Any other
        // extension also defaults to VDS.
        var volumeType = url.EndsWith("zgy") ? VolumeReaderType.ZGY : VolumeReaderType.VDS;

        // When the lookup finds nothing, an empty connection string is passed, which local files
        // can use.
        var connectioninformationStr = GroundModelCore.Resolve<ICloudLookupService>().Lookup(url)?.GetConnectionString() ?? "";

        return CreateVolumeReader(volumefilePath, volumeType, connectioninformationStr);
    }

    /// <inheritdoc cref="CreateVolumeReaderFromURL" />
    /// <param name="volumeUri">The url or filepath of the volume, uses this provided connection string (instead of a cloud lookup)</param>
    /// <param name="volumeType">Determines if the volume is .ZGY or .VDS.</param>
    /// <param name="connectionString"></param>
    public static VolumeReader.VolumeReader CreateStandaloneVolumeReader(string volumeUri, VolumeReaderType volumeType,
        string connectionString = "")
    {
        // The ZGY reader is opened without the connection string. Only VDS receives it.
        return volumeType switch
        {
            VolumeReaderType.ZGY => new VolumeReader.VolumeReader(new ZgyVolumeReader(volumeUri)),
            VolumeReaderType.VDS => new VolumeReader.VolumeReader(new OpenVDSReader(volumeUri, connectionString)),
            _ => throw new ArgumentException("Invalid volume reader type")
        };
    }

    public static VolumeReader.VolumeReader CreateVolumeReader(string volumeUri, VolumeReaderType readerType,
        string connectionString = "")
    {
        // Check if cache is initialized
        if (_volumeReaderCache == null)
        {
            // The expiry value is passed to CacheService as 3600.
            _volumeReaderCache = new CacheService<string, VolumeReader.VolumeReader>(3600);
        }

        var volumeReader = _volumeReaderCache.Get(volumeUri);

        if (volumeReader == null)
        {
            // Create new VolumeReader instance
            volumeReader = CreateStandaloneVolumeReader(volumeUri, readerType, connectionString);

            _volumeReaderCache.Add(volumeUri, volumeReader);
        }
        // The value is read back from the cache rather than returned directly, so the result is
        // whatever the cache holds for the URI.
        return _volumeReaderCache.Get(volumeUri);
    }

    /// <summary>
    /// Disposes the reader before evicting it. Any other holder of the same cached instance is left
    /// with a disposed reader.
    /// </summary>
    public static void CloseVolumeReader(string volumeUri)
    {
        if (_volumeReaderCache == null)
            return;

        var volumeReader = _volumeReaderCache.Get(volumeUri);
        if (volumeReader == null)
            return;

        volumeReader.Dispose();
        _volumeReaderCache.Remove(volumeUri);
    }
}
