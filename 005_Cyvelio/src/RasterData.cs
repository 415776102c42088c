using System.IO;
using ArcGIS.Core.Data.Raster;

namespace Cyvelio
{
    /// <summary>
    /// Entry points that turn a raster region into a RawRasterData, optionally reprojected to a
    /// JSON spatial reference.
    /// </summary>
    public class RasterData
    {
        /// <summary>
        /// Export a raster dataset to raw raster.
        /// </summary>
        /// <param name="rasterDataset">The raster dataset to export</param>
        /// <param name="width">Number of columns in the result</param>
        /// <param name="height">Number of rows in the result</param>
        /// <param name="bandIds_list">A list of band ids</param>
        /// <param name="xmin">Left border</param>
        /// <param name="xmax">Right border</param>
        /// <param name="ymin">Bottom border</param>
        /// <param name="ymax">Top border</param>
        /// <param name="hasNoData">Declares if the results has no_data value or not.</param>
        /// <param name="noDataValue">The no_data value to use.</param>
        /// <param name="sref">
        /// If specified, the result will be transformed to this spatial reference.</param>
        /// <param name="renderedBandCount">
        /// Override the rendered band count used for export.
        /// </param>
        public static RawRasterData ExportFromRasterDataset(BasicRasterDataset rasterDataset,
                                                            int width,
                                                            int height,
                                                            System.Collections.Generic.List<long> bandIds_list,
                                                            double xmin,
                                                            double xmax,
                                                            double ymin,
                                                            double ymax,
                                                            bool hasNoData,
                                                            double? noDataValue,
                                                            string sref,
                                                            int renderedBandCount = -1)
        {
            ArcGIS.Core.Geometry.SpatialReference cogSref = null;
            if (sref != null)
            {
                cogSref = RasterUtils.BuildSpatialRefFromJSON(sref);
            }
            // A null sref leaves cogSref null, so the raster is exported in its own spatial
            // reference.
            return RasterUtils.TransformRaster(
                rasterDataset, width, height, bandIds_list,
                xmin, xmax, ymin, ymax,
                hasNoData, noDataValue,
                cogSref,                      
                renderedBandCount);
        }

        public static RawRasterData ExportFromPath(
            string path,
            int width,
            int height,
            System.Collections.Generic.List<long> bandIds_list,
            double xmin, double xmax, double ymin, double ymax,
            bool hasNoData, double? noDataValue, string sref)
        {
            // The folder and file name are split because RasterConnection takes them separately;
            // disposing it after the export ends the dataset's lifetime, so the returned data must
            // not refer back to it.
            using (var dataset = new RasterConnection(Path.GetDirectoryName(path), Path.GetFileName(path)))
            {
                // renderedBandCount is not passed here, so exports by path always use the default
                // of -1.
                return ExportFromRasterDataset(dataset.rasterDataset,
                    width, height, bandIds_list, xmin, xmax, ymin, ymax,
                    hasNoData, noDataValue, sref);
            }
        }
    }
}
