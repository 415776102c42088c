/*
 * Reads a block of samples, given by start and size at a level of detail, as a float array, and
 * closes the source.
 */
namespace Cyvelio.VolumeReader
{
    public interface IVolumeReaderImpl
    {
        float[] Read(long[] start, long[] size, int lod);
        void Close();
    }
}
