/*
 * Reads a float block given a start and size per axis at a level of detail, and closes the source.
 */
namespace Cyvelio.VolumeReader;

public interface IVolumeReaderImpl
{
    float[] Read(long[] start, long[] size, int lod);

    void Close();
}
