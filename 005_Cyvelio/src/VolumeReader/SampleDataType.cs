/*
 * Sample types are coded from 1000; Float is an alias of float32.
 */
namespace Cyvelio.VolumeReader
{
    public enum SampleDataType
    {
        unknown = 1000,
        int8 = 1001,
        int16 = 1002,
        float32 = 1003,
        Float = float32,
    }
}
