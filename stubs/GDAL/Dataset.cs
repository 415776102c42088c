// Stand-in for the GDAL C# bindings: an open raster dataset; Dispose closes it with GDALClose,
// which writes what is pending to the file.
using System.Runtime.InteropServices;

namespace OSGeo.GDAL
{
    public class Dataset : IDisposable
    {
        internal IntPtr Handle { get; private set; }

        internal Dataset(IntPtr handle)
        {
            Handle = handle;
        }

        public int RasterXSize => Native.GDALGetRasterXSize(Handle);
        public int RasterYSize => Native.GDALGetRasterYSize(Handle);
        public int RasterCount => Native.GDALGetRasterCount(Handle);

        /// <summary>Bands are numbered from 1; returns null for a number out of range.</summary>
        public Band GetRasterBand(int nBand)
        {
            var band = Native.GDALGetRasterBand(Handle, nBand);
            return band == IntPtr.Zero ? null : new Band(band, this);
        }

        public CPLErr SetGeoTransform(double[] argin)
        {
            if (argin == null || argin.Length != 6)
                throw new ArgumentException("A geotransform has 6 coefficients.", nameof(argin));
            return Native.GDALSetGeoTransform(Handle, argin);
        }

        public CPLErr SetProjection(string prj) => Native.GDALSetProjection(Handle, prj);

        public void FlushCache() => Native.GDALFlushCache(Handle);

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                Native.GDALClose(Handle);
                Handle = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        ~Dataset()
        {
            if (Handle != IntPtr.Zero) Native.GDALClose(Handle);
        }

        /// <summary>Fills argout with the 6 coefficients of the dataset's geotransform.</summary>
        public void GetGeoTransform(double[] argout) => Native.GDALGetGeoTransform(Handle, argout);

        /// <summary>The dataset's coordinate system as WKT; empty when it has none.</summary>
        public string GetProjectionRef() => Marshal.PtrToStringUTF8(Native.GDALGetProjectionRef(Handle)) ?? "";
    }
}
