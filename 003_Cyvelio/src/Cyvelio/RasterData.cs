/*
 * Exports a raster window as RawRasterData. An optional JSON spatial reference is parsed first,
 * and all other arguments pass unchanged to RasterUtils.TransformRaster, which does the resampling
 * and byte packing.
 */
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using System.Collections.Generic;

namespace Cyvelio
{
    public class RasterData
    {
        public static RawRasterData ExportFromRasterDataset(BasicRasterDataset rasterDataset, int width, int height, List<long> bandIds_list, double xmin, double xmax, double ymin, double ymax, bool hasNoData, double? noDataValue, string sref)
        {
            SpatialReference spatialReference = null;
            // A null sref passes a null reference on, so the dataset keeps its own spatial
            // reference.
            if (sref != null)
            {
                spatialReference = RasterUtils.BuildSpatialRefFromJSON(sref);
            }

            return RasterUtils.TransformRaster(rasterDataset, width, height, bandIds_list, xmin, xmax, ymin, ymax, hasNoData, noDataValue, spatialReference);
        }

        public static RawRasterData ExportFromPath(string path, int width, int height, List<long> bandIds_list, double xmin, double xmax, double ymin, double ymax, bool hasNoData, double? noDataValue, string sref)
        {
            // The connection is disposed when the export returns or throws, so its dataset is only
            // used for the duration of this call.
            using var rasterConnection = new RasterConnection(path);
            {
                return ExportFromRasterDataset(rasterConnection.rasterDataset, width, height, bandIds_list, xmin, xmax, ymin, ymax, hasNoData, noDataValue, sref);
            }
        }
    }
}
