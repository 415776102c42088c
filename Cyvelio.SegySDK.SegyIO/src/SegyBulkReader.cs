/*
 * Reads a rectangular block of a 3D seismic volume from a SEG-Y file into one flat float array.
 * The constructor takes the sample format from the binary header and uses a given trace index or
 * builds one. Read checks the block against the cube extents and fills it trace by trace through
 * ReadChunk. ReadChunk finds the trace's file offset in the index, loads its bytes and decodes
 * each sample.
 */
using Cyvelio.SegySDK.FileIO;

namespace Cyvelio.SegySDK.SegyIO
{
  public class SegyBulkReader
  {
    private readonly FileReader _reader;
    public List<SeismicIndex.IndexBuilderData> BulkIndex
    { get; private set; }
    public SeismicCubeExtents CubeExtents
    { get; private set; }
    public int SampleSize { get; } = 4; // 4-byte samples, unless the binary header declares 2- or 1-byte integers
    private readonly SampleFormat _format;
    public bool NeedsSwap
    { get; private set; }

    public SegyBulkReader(FileReader reader, SeismicCubeExtents cubeExtents, List<SeismicIndex.IndexBuilderData>? seismicIndex = null)
    {
      _reader = reader;
      NeedsSwap = true;
      _format = new SegyBinaryHeader(reader).SampleFormat;
      SampleSize = _format is SampleFormat.INT2 or SampleFormat.INT1 ? _format.GetSampleSize() : 4;
      CubeExtents = cubeExtents;
      // A caller-supplied index is used as given; only when none is passed is the file scanned to
      // build one.
      BulkIndex = seismicIndex ?? SeismicIndex.GenerateIndexFromSegyFile(reader);
    }

    public float[] Read(int i0, int j0, int k0, int ni, int nj, int nk)
    {
      if ((i0 + ni) > CubeExtents.IExtent.Count)
        throw new Exception("Invalid inline extent.");
      if ((j0 + nj) > CubeExtents.JExtent.Count)
        throw new Exception("Invalid crossline extent.");
      if ((k0 + nk) > CubeExtents.SampleExtent.Count)
        throw new Exception("Invalid sample extent.");

      float[] cube = new float[ni * nj * nk];
      // Output runs i, then j, then k, with k fastest: sample k of trace (i, j) lands at
      // (i-i0)*nj*nk + (j-j0)*nk + (k-k0). With nj=3 and nk=4, trace (i0+1, j0+2) starts at
      // 12+8=20.
      int jStride = nj * nk;
      int kStride = nk;
      // Byte distance from a trace's first sample to the first requested one; k0=10 with 4-byte
      // samples skips 40 bytes.
      int sampleOffset = (k0) * SampleSize;
      int iend = i0 + ni;
      int jend = j0 + nj;
      for (int i = i0; i < iend; i++)
      {
        for (int j = j0; j < jend; j++)
        {
          Array.Copy(ReadChunk(nk, sampleOffset, i, j), 0, cube, (i - i0) * jStride + ((j - j0) * kStride), nk);
        }
      }
      return cube;
    }

    private float[] ReadChunk(int nk, int sampleOffset, int i, int j)
    {
      // Get the trace data
      float[] data = new float[nk];
      Array.Fill(data, 0.0f);
      // i and j are zero-based positions in the extents, turned into header line numbers here;
      // First=100, Step=2, i=3 gives inline 106.
      int inlineNo = CubeExtents.IExtent.First + (i * CubeExtents.IExtent.Step);
      int crlNo = CubeExtents.JExtent.First + (j * CubeExtents.JExtent.Step);
      // Searches the whole index once per trace; a pair with no entry yields null, and reading
      // Offset then throws NullReferenceException.
      long offset = BulkIndex.FirstOrDefault(idx => idx.InlineNo == inlineNo && idx.CrosslineNo == crlNo)!.Offset;
      int bytesPerChunk = SampleSize * nk;
      // The 240 skips the trace header.
      byte[] segyData = _reader.Load(offset + sampleOffset + 240, bytesPerChunk);
      for (int ch = 0; ch < nk; ++ch)
      {
        byte[] bytes = new byte[SampleSize];
        Array.Copy(segyData, ch * SampleSize, bytes, 0, SampleSize);
        // Samples are stored big-endian and reversed for a little-endian machine, regardless of
        // NeedsSwap, then decoded in the format the binary header declares.
        Array.Reverse(bytes);
        data[ch] = _format switch
        {
          SampleFormat.IBMFloat4 => (float)IbmToDouble(BitConverter.ToUInt32(bytes, 0)),
          SampleFormat.INT4 => BitConverter.ToInt32(bytes, 0),
          SampleFormat.INT2 => BitConverter.ToInt16(bytes, 0),
          SampleFormat.INT1 => (sbyte)bytes[0],
          _ => BitConverter.ToSingle(bytes, 0)
        };
      }
      return data;
    }

    /// <summary>IBM System/360 single: sign bit, 7-bit base-16 exponent biased by 64, 24-bit fraction.</summary>
    public static double IbmToDouble(uint bits)
    {
      // A zero fraction gives 0 whatever the sign and exponent bits hold.
      if ((bits & 0x00FFFFFF) == 0)
        return 0;
      double fraction = (bits & 0x00FFFFFF) / 16777216.0;
      int exponent = (int)((bits >> 24) & 0x7F) - 64;
      // Example: 0x42640000 has exponent 0x42-64=2 and fraction 0x640000/2^24=0.390625, so the
      // value is 0.390625*256=100.
      double value = fraction * Math.Pow(16, exponent);
      return (bits & 0x80000000) != 0 ? -value : value;
    }
  }
}
