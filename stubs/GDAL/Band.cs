// Stand-in for the GDAL C# bindings: one raster band of an open dataset, handed on to libgdal.
using System.Runtime.InteropServices;

namespace OSGeo.GDAL
{
    public class Band
    {
        private const int GF_Write = 1;
        private readonly IntPtr _handle;
        // Keeps the dataset from being finalized (and closed) while the band is in use.
        private readonly Dataset _dataset;

        internal Band(IntPtr handle, Dataset dataset)
        {
            _handle = handle;
            _dataset = dataset;
        }

        public DataType DataType => Native.GDALGetRasterDataType(_handle);

        public CPLErr SetNoDataValue(double d) => Native.GDALSetRasterNoDataValue(_handle, d);

        public CPLErr FlushCache() => Native.GDALFlushRasterCache(_handle);

        /// <summary>Writes buf_xSize x buf_ySize floats from buffer into the window; a spacing of 0 means packed.</summary>
        public CPLErr WriteRaster(int xOff, int yOff, int xSize, int ySize, float[] buffer, int buf_xSize, int buf_ySize, int pixelSpace, int lineSpace)
            => RasterIO(GF_Write, xOff, yOff, xSize, ySize, buffer, DataType.GDT_Float32, buf_xSize, buf_ySize, pixelSpace, lineSpace);

        public CPLErr GetStatistics(int approx_ok, int force, out double min, out double max, out double mean, out double stddev)
            => Native.GDALGetRasterStatistics(_handle, approx_ok, force, out min, out max, out mean, out stddev);

        public void GetNoDataValue(out double val, out int hasval) => val = Native.GDALGetRasterNoDataValue(_handle, out hasval);

        /// <summary>Reads the window into buf_xSize x buf_ySize doubles; a spacing of 0 means packed.</summary>
        public CPLErr ReadRaster(int xOff, int yOff, int xSize, int ySize, double[] buffer, int buf_xSize, int buf_ySize, int pixelSpace, int lineSpace)
            => RasterIO(0, xOff, yOff, xSize, ySize, buffer, DataType.GDT_Float64, buf_xSize, buf_ySize, pixelSpace, lineSpace);

        /// <summary>Writes buf_xSize x buf_ySize doubles from buffer into the window; a spacing of 0 means packed.</summary>
        public CPLErr WriteRaster(int xOff, int yOff, int xSize, int ySize, double[] buffer, int buf_xSize, int buf_ySize, int pixelSpace, int lineSpace)
            => RasterIO(GF_Write, xOff, yOff, xSize, ySize, buffer, DataType.GDT_Float64, buf_xSize, buf_ySize, pixelSpace, lineSpace);

        private CPLErr RasterIO(int rwFlag, int xOff, int yOff, int xSize, int ySize, Array buffer, DataType type, int buf_xSize, int buf_ySize, int pixelSpace, int lineSpace)
        {
            var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return Native.GDALRasterIO(_handle, rwFlag, xOff, yOff, xSize, ySize, pinned.AddrOfPinnedObject(),
                    buf_xSize, buf_ySize, type, pixelSpace, lineSpace);
            }
            finally
            {
                pinned.Free();
            }
        }
    }
}
