/*
 * Holds the SEG-Y header types: a line extent with a derived count, a generic inclusive min/max
 * range, byte sizes per sample format, and the binary-header reader. SegyBinaryHeader loads the
 * 400-byte binary header that follows the 3200-byte textual header. It settles the file's byte
 * order from the data sample format code and decodes each listed field, in that order, into a
 * name-to-value dictionary. SegyBulkReader builds one of these to learn the sample format.
 */
using Cyvelio.SegySDK.FileIO;

namespace Cyvelio.SegySDK.SegyIO
{
  public class HorizontalExtent
  {
    public int First { get; set; }
    public int Last { get; set; }
    public int Step { get; set; }
    public int Count {  get; }
    public HorizontalExtent(int first, int last, int step)
    {
      First = first;
      Last = last;
      Step = step;
      // Count is fixed here by integer division, so later changes to First, Last or Step leave it
      // unchanged. 100 to 120 step 4 gives 20/4+1=6, as does 100 to 122 step 4; a Step of 0 throws
      // DivideByZeroException.
      Count = (Last - First) / Step + 1;
    }
  }

  /// <summary>
  /// Both ends are inclusive; the constructor rejects Min greater than Max with ArgumentException.
  /// </summary>
  public struct Range<T> where T : IComparable<T>
  {
    // Properties to hold the minimum and maximum values
    public T Min { get; private set; }
    public T Max { get; private set; }

    // Constructor to initialize the range
    public Range(T min, T max)
    {
      if (min.CompareTo(max) > 0)
      {
        throw new ArgumentException("Min value must be less than or equal to Max value.");
      }
      Min = min;
      Max = max;
    }

    // Method to check if a value is within the range
    public bool Contains(T value)
    {
      return value.CompareTo(Min) >= 0 && value.CompareTo(Max) <= 0;
    }

    // Method to update the range with a new value (useful for scanning X and Y)
    public void UpdateMinMax(T value)
    {
      // Min above Max is treated as an empty range that collapses onto the value; otherwise a
      // value can only widen Min or Max.
      if (Min.CompareTo(Max) > 0)
      {
        Min = value;
        Max = value;
      }
      else
      {
        if (Min.CompareTo(value) > 0)
        {
          Min = value;
        }
        if (Max.CompareTo(value) < 0)
        {
          Max = value;
        }
      }
    }
  }

  public static class SampleFormatExtensions
  {
    /// <summary>
    /// Bytes per sample for each format; Unknown and any other value give 0. SegyBulkReader uses
    /// this only for INT2 and INT1.
    /// </summary>
    public static int GetSampleSize(this SampleFormat sampleFormat)
    {
      switch (sampleFormat)
      {
        case SampleFormat.IeeeFloat8:
          return 8;
        case SampleFormat.INT4:
        case SampleFormat.UINT4:
        case SampleFormat.IBMFloat4:
        case SampleFormat.FixedPointWithGain4:
        case SampleFormat.IeeeFloat4:
          return 4;
        case SampleFormat.INT2:
        case SampleFormat.UINT2:
          return 2;
        case SampleFormat.INT3:
        case SampleFormat.UINT3:
          return 3;
        case SampleFormat.INT1:
        case SampleFormat.UINT1:
          return 1;
        default:
          return 0;
      }
    }
  }

  public class BinaryHeaderField
  {
    public string Key { get; private set; }
    public HeaderDataFormat Format { get; private set; }
    public int Length { get; private set; }
    public int Offset { get; private set; }
    public BinaryHeaderField(string key, HeaderDataFormat format, int length, int offset)
    {
      Key = key;
      Format = format;
      Length = length;
      Offset = offset;
    }
  }

  public class SegyBinaryHeader
  {
    /// <summary>
    /// Filled by the constructor with one entry per field from GetBinaryHeaderFields, keyed by
    /// field name.
    /// </summary>
    public Dictionary<string, int> BinaryHeaderValues = new();
    public SegyBinaryHeader(FileReader reader)
    {
      bool _doSwap = false;
      // Load in all the binary values
      // Grab the Format Code from bytes 3225-3226
      byte[] binaryHeader = reader.Load(3200, 400);
      // Fewer than 400 bytes means the file ends inside the binary header.
      if (binaryHeader.Length < 400)
      {
        throw new Exception("Invalid segy file.");
      }
      // BitConverter reads in the machine's byte order. If that gives no known code, the two bytes
      // are swapped and every field is reversed below. On a little-endian machine, a big-endian
      // code 1 (bytes 00 01) first reads as 256, which is Unknown, so the swap yields 1.
      ushort headerValue = BitConverter.ToUInt16(binaryHeader, 24);
      SampleFormat bytesCheck = GetSampleFormat(headerValue);
      if (bytesCheck == SampleFormat.Unknown)
      {
        // Reverse the bytes
        byte[] reversedBytes = new byte[] { binaryHeader[25], binaryHeader[24] };
        headerValue = BitConverter.ToUInt16(reversedBytes);
        // If the swapped value is also unknown, SampleFormat stays Unknown and the fields are
        // still read reversed.
        _sampleFormat = GetSampleFormat(headerValue);
        _doSwap = true;
      }
      else
      {
        _sampleFormat = bytesCheck;
        _doSwap = false;
      }
      _sampleFormat = GetSampleFormat(headerValue);
      foreach (BinaryHeaderField bhf in GetBinaryHeaderFields())
      {
        byte[] rawBytes = new byte[bhf.Length];
        // Field offsets are one-based within the binary header, hence the minus one; offset 25
        // selects index 24, the format code.
        Array.Copy(binaryHeader, bhf.Offset - 1, rawBytes, 0, bhf.Length);
        if (_doSwap)
        {
          Array.Reverse(rawBytes);
        }
        // Length alone picks the type and Format is not consulted, so each 2-byte field becomes a
        // signed short.
        if (bhf.Length == 4)
        {
          int value = BitConverter.ToInt32(rawBytes);
          // Add throws on a repeated key, so each name in the field list must be unique.
          BinaryHeaderValues.Add(bhf.Key, value);
        }
        else
        {
          short value = BitConverter.ToInt16(rawBytes);
          BinaryHeaderValues.Add(bhf.Key, value);
        }
      }
    }

    public bool IsMetric()
    {
      // True only when the field holds 1; any other value gives false.
      return (BinaryHeaderValues["MeasurementSystem"] == 1);
    }

    /// <summary>
    /// Builds a new list on each call; offsets are one-based byte positions within the 400-byte
    /// binary header, and each length is 2 or 4.
    /// </summary>
    private List<BinaryHeaderField> GetBinaryHeaderFields()
    {
      return new List<BinaryHeaderField>()
      {
         new BinaryHeaderField("JobIdentificationNumber", HeaderDataFormat.Integer, 4, 1),
         new BinaryHeaderField("LineNumber", HeaderDataFormat.Integer, 4, 5),
         new BinaryHeaderField("ReelNumber", HeaderDataFormat.Integer, 4, 9),
         new BinaryHeaderField("DataTracesPerEnsemble", HeaderDataFormat.Integer, 2, 13),
         new BinaryHeaderField("NumberOfAuxillaryTracesPerEnsemble", HeaderDataFormat.Integer, 2, 15),
         new BinaryHeaderField("SampleInterval", HeaderDataFormat.UnsignedInt, 2, 17),
         new BinaryHeaderField("SamplesPerTrace", HeaderDataFormat.UnsignedInt, 2, 21),
         new BinaryHeaderField("DataSampleFormatCode", HeaderDataFormat.Integer, 2, 25),
         new BinaryHeaderField("EnsembleFold", HeaderDataFormat.UnsignedInt, 2, 27),
         new BinaryHeaderField("TraceSortingCode", HeaderDataFormat.Integer, 2, 29),
         new BinaryHeaderField("VerticalSumCode", HeaderDataFormat.Integer, 2, 31),
         new BinaryHeaderField("SweepFrequencyStart", HeaderDataFormat.Integer, 2, 33),
         new BinaryHeaderField("SweepFrequencyEnd", HeaderDataFormat.Integer, 2, 35),
         new BinaryHeaderField("SweepLength", HeaderDataFormat.Integer, 2, 37),
         new BinaryHeaderField("SweepTypeCode", HeaderDataFormat.Integer, 2, 39),
         new BinaryHeaderField("TraceNumberSweepChannel", HeaderDataFormat.Integer, 2, 41),
         new BinaryHeaderField("SweepTraceTaperLengthStart", HeaderDataFormat.Integer, 2, 43),
         new BinaryHeaderField("SweepTraceTaperLengthEnd", HeaderDataFormat.Integer, 2, 45),
         new BinaryHeaderField("TaperType", HeaderDataFormat.Integer, 2, 47),
         new BinaryHeaderField("CorrelatedDataTraces", HeaderDataFormat.Integer, 2, 49),
         new BinaryHeaderField("BinaryGainRecovered", HeaderDataFormat.Integer, 2, 51),
         new BinaryHeaderField("AmplitudeRecoveryMethod", HeaderDataFormat.Integer, 2, 53),
         new BinaryHeaderField("MeasurementSystem", HeaderDataFormat.Integer, 2, 55),
         new BinaryHeaderField("ImpulseSignalPolarity", HeaderDataFormat.Integer, 2, 57),
         new BinaryHeaderField("VibratorPolarityCode", HeaderDataFormat.Integer, 2, 59),
         new BinaryHeaderField("SEGYFormatRevisionNumber", HeaderDataFormat.Integer, 2, 301),
         new BinaryHeaderField("FixedLengthTraceFlag", HeaderDataFormat.Integer, 2, 303),
         new BinaryHeaderField("ExtendedTextHeaderRecords", HeaderDataFormat.Integer, 2, 305)
      };
    }

    private SampleFormat _sampleFormat;
    public SampleFormat SampleFormat
    {
      get { return _sampleFormat; }
    }

    /// <summary>
    /// Maps the numeric format code to a SampleFormat; 0, 9, 12 to 14 and anything above 16 give
    /// Unknown, which the constructor takes as the sign to swap bytes.
    /// </summary>
    public SampleFormat GetSampleFormat(ushort headerValue)
    {
      switch (headerValue)
      {
        case 1:
          return SampleFormat.IBMFloat4;
        case 2:
          return SampleFormat.INT4;
        case 3:
          return SampleFormat.INT2;
        case 4:
          return SampleFormat.FixedPointWithGain4;
        case 5:
          return SampleFormat.IeeeFloat4;
        case 6:
          return SampleFormat.IeeeFloat8;
        case 7:
          return SampleFormat.INT3;
        case 8:
          return SampleFormat.INT1;
        case 10:
          return SampleFormat.UINT4;
        case 11:
          return SampleFormat.UINT2;
        case 15:
          return SampleFormat.UINT3;
        case 16:
          return SampleFormat.UINT1;
        default:
          return SampleFormat.Unknown;
      }
    }
  }
}
