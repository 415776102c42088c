using Cyvelio.VolumeReader;

namespace Cyvelio.Utils;

public static class SampleDataTypeExtensions
{
    /// <summary>
    /// The sample type as the DataSampleFormatCode field of the seismic feature classes holds it.
    /// </summary>
    public static string ToStringForFeatureClass(this SampleDataType sampleDataType)
    {
        return sampleDataType switch
        {
            SampleDataType.int8 => "Int8",
            SampleDataType.int16 => "Int16",
            SampleDataType.float32 => "Float32",
            _ => "Unknown"
        };
    }
}
