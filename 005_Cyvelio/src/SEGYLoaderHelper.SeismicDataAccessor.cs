using Cyvelio.SeismicDataAccessor;

namespace Cyvelio
{
    /// <summary>
    /// The loader helper as a seismic data accessor over a SEG-Y file: the members the accessor
    /// needs beside the ones in SEGYLoaderHelper.cs.
    /// </summary>
    public partial class SEGYLoaderHelper : ISeismicDataAccessor
    {
        // A file no larger than the textual plus binary file header holds no trace.
        public bool IsValid => loader.Size() > 3600;

        public bool HasSegyTraceHeaders => true;

        public Segy.Endian GetEndianness()
        {
            return loader.IsLittleEndian ? Segy.Endian.LITTLE : Segy.Endian.BIG;
        }

        // A SEG-Y file does not record whether it holds 2D or 3D data.
        public Segy.Dimension GetDimension()
        {
            return Segy.Dimension.DimensionUnknown;
        }

        public long GetTraceCount()
        {
            return NumberOfTraces();
        }

        public int GetNumberOfSamplesPerTrace()
        {
            return NumberOfSamplesPerTrace();
        }

        public byte[] GetBinaryHeader()
        {
            if (binaryHeader.Length == 0)
            {
                binaryHeader = loader.ReadBinaryHeader();
            }
            return binaryHeader;
        }

        public byte[] GetRawTextualHeader()
        {
            return loader.ReadTextualHeader();
        }

        public int GetHeaderValue(byte[] header, int position, int width)
        {
            return loader.ReadFieldFromHeader(header, position, width);
        }

        public void Dispose()
        {
            loader.Dispose();
        }
    }
}
