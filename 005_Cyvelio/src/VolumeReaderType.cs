/*
 * Names the two volume reader formats, ZGY and VDS.
 */
namespace Cyvelio
{
    public enum VolumeReaderType
    {
        ZGY,
        VDS
    }
}
