/*
 * Describes one trace-header entry: a key and a second key name, its data format, byte length and
 * offset, and a unit that defaults to "Unitless". Properties are set only in the constructors, so
 * an instance keeps its values once built.
 */
using Cyvelio.SegySDK.FileIO;

namespace Cyvelio.SegySDK.SegyIO
{
  public class TraceHeaderField
  {
    public string Key { get; private set; }
    public string OriginalKey { get; private set; }
    public HeaderDataFormat Format { get; private set; }
    public int Length { get; private set; }
    public int Offset { get; private set; }
    public string Unit { get; private set; }
    public TraceHeaderField(string key, string originalKey, HeaderDataFormat format, int length, int offset, string unit = "Unitless")
    {
      Key = key;
      OriginalKey = originalKey;
      Format = format;
      Length = length;
      Offset = offset;
      Unit = unit;
    }
    public TraceHeaderField(string key, string originalKey, HeaderDataFormat format, int length, int offset, string scalarField, string unit = "Unitless")
    {
      Key = key;
      OriginalKey = originalKey;
      Format = format;
      Length = length;
      Offset = offset;
      Unit = unit;
    }
  }
}
