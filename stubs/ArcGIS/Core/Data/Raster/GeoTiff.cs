// Stand-in for the ArcGIS Pro host SDK (raster files): a raster dataset that lives in a folder
// is a GeoTIFF file, read and written through the GDAL stand-in (Debian's libgdal) with its
// geotransform, coordinate system, pixel type and no-data value.
using System.IO;
using ArcGIS.Core.Geometry;
using OSGeo.GDAL;

namespace ArcGIS.Core.Data.Raster
{
    internal static class GeoTiff
    {
        internal static RasterStore Read(string path, string name)
        {
            Gdal.AllRegister();
            using var dataset = Gdal.Open(path, Access.GA_ReadOnly) ?? throw new IOException($"GDAL cannot open {path}.");
            int width = dataset.RasterXSize, height = dataset.RasterYSize, bands = dataset.RasterCount;
            var gt = new double[6];
            dataset.GetGeoTransform(gt);
            var wkt = dataset.GetProjectionRef();
            var sr = string.IsNullOrEmpty(wkt) ? null : SpatialReferenceBuilder.CreateSpatialReference(wkt);
            var extent = EnvelopeBuilderEx.CreateEnvelope(gt[0], gt[3] + height * gt[5], gt[0] + width * gt[1], gt[3], sr);
            var first = dataset.GetRasterBand(1);
            // Only the first band's no-data value is read, and the dataset keeps that one value
            // for all its bands, unlike ArcGIS Pro, where each band can have its own no-data
            // value.
            first.GetNoDataValue(out double noData, out int hasNoData);
            var store = new RasterStore(name, width, height, bands, extent, PixelTypeOf(first.DataType), hasNoData != 0 ? noData : null) { FilePath = path };
            for (int b = 0; b < bands; b++)
                dataset.GetRasterBand(b + 1).ReadRaster(0, 0, width, height, store.Bands[b], width, height, 0, 0);
            return store;
        }

        /// <summary>Writes the dataset's cells as a new GeoTIFF file at path, replacing any file there.</summary>
        internal static void Write(RasterStore store, string path)
        {
            Gdal.AllRegister();
            var driver = Gdal.GetDriverByName("GTiff") ?? throw new IOException("GDAL has no GTiff driver.");
            using var dataset = driver.Create(path, store.Width, store.Height, store.Bands.Length, DataTypeOf(store.PixelType), null)
                ?? throw new IOException($"GDAL cannot create {path}.");
            var e = store.Extent;
            dataset.SetGeoTransform(new[] { e.XMin, e.Width / store.Width, 0, e.YMax, 0, -e.Height / store.Height });
            var sr = store.SpatialReference;
            if (sr != null && !string.IsNullOrEmpty(sr.Wkt)) dataset.SetProjection(sr.Wkt);
            else if (sr != null && sr.Wkid != 0) dataset.SetProjection($"EPSG:{sr.Wkid}");
            for (int b = 0; b < store.Bands.Length; b++)
            {
                var band = dataset.GetRasterBand(b + 1);
                if (store.NoData.HasValue) band.SetNoDataValue(store.NoData.Value);
                band.WriteRaster(0, 0, store.Width, store.Height, store.Bands[b], store.Width, store.Height, 0, 0);
            }
        }

        private static RasterPixelType PixelTypeOf(DataType type) => type switch
        {
            DataType.GDT_Byte => RasterPixelType.U8,
            DataType.GDT_UInt16 => RasterPixelType.U16,
            DataType.GDT_Int16 => RasterPixelType.S16,
            DataType.GDT_UInt32 => RasterPixelType.U32,
            DataType.GDT_Int32 => RasterPixelType.S32,
            DataType.GDT_Float64 => RasterPixelType.F64,
            _ => RasterPixelType.F32,
        };

        private static DataType DataTypeOf(RasterPixelType type) => type switch
        {
            RasterPixelType.U1 or RasterPixelType.U2 or RasterPixelType.U4 or RasterPixelType.U8 or RasterPixelType.S8 => DataType.GDT_Byte,
            RasterPixelType.U16 => DataType.GDT_UInt16,
            RasterPixelType.S16 => DataType.GDT_Int16,
            RasterPixelType.U32 => DataType.GDT_UInt32,
            RasterPixelType.S32 => DataType.GDT_Int32,
            RasterPixelType.F64 => DataType.GDT_Float64,
            _ => DataType.GDT_Float32,
        };
    }
}
