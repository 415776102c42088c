using System;

namespace Cyvelio.VolumeReader;

/// <summary>
/// A volume opened for reading: the reader of its samples and, from the same object, its
/// metadata. Disposing closes the reader.
/// </summary>
public class VolumeReader : IDisposable
{
    private readonly IVolumeReaderImpl _reader;

    public VolumeReader(IVolumeReaderImpl reader)
    {
        _reader = reader;
        Metadata = (IVolumeMeta)reader;
    }

    public IVolumeMeta Metadata { get; }

    /// <summary>
    /// Reads the box of size samples from origin (one entry per axis, samples last) at level of
    /// detail lod.
    /// </summary>
    public float[] ReadRawRasterData(long[] origin, long[] size, int lod)
    {
        return _reader.Read(origin, size, lod);
    }

    public void Dispose()
    {
        _reader.Close();
    }
}
