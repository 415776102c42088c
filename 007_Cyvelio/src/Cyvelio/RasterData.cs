/*
 * Public entry points for exporting a resampled raster block from an open dataset, a path or a map
 * layer. The path and layer versions run the work inside QueuedTask and return its task. All three
 * funnel into ExportFromRasterDataset, which turns the optional JSON spatial reference into a
 * SpatialReference and calls RasterUtils.TransformRaster.
 */
using ArcGIS.Core.Data.Raster;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyvelio
{   
   public class RasterData
   {
      public static RawRasterData ExportFromRasterDataset(BasicRasterDataset rasterDataset, int width, int height, List<long> bandIds_list, 
         double xmin, double xmax, double ymin, double ymax,
         bool hasNoData, double? noDataValue, string sref)
      {         
         ArcGIS.Core.Geometry.SpatialReference spatialRef = null;

         // A null sref keeps the dataset's own spatial reference.
         if (sref != null) // use new sref
         {
            spatialRef = RasterUtils.BuildSpatialRefFromJSON(sref);
         }
         var result = RasterUtils.TransformRaster(rasterDataset, width, height, bandIds_list, 
            xmin, xmax, ymin, ymax, hasNoData, noDataValue, spatialRef);
         return result;
      }

      public static Task<RawRasterData> ExportFromPath(string path, int width, int height, List<long> bandIds_list,
         double xmin, double xmax, double ymin, double ymax, bool hasNoData, double? noDataValue, string sref)
      {
         return QueuedTask.Run(() =>
         {
            // The connection is disposed only after the export has returned, since the whole
            // result is built inside the using block.
            using (var rasterConnection = new RasterConnection(path))
            {               
               return ExportFromRasterDataset(rasterConnection.rasterDataset, width, height, bandIds_list, xmin, xmax, ymin, ymax, hasNoData, noDataValue, sref);
            }
         });

      }

      public static Task<RawRasterData> ExportFromLayer(Layer layer, int width, int height, List<long> bandIds_list,
         double xmin, double xmax, double ymin, double ymax, bool hasNoData, double? noDataValue, string sref)
      {
         return QueuedTask.Run(() =>
         {
            
            var rasterDatasetTask = RasterUtils.ReadRasterDatasetFromLayer(layer);
            // This task has already finished; failures while reading the layer have already been
            // thrown by the Wait inside ReadRasterDatasetFromLayer.
            rasterDatasetTask.Wait();
            return ExportFromRasterDataset(rasterDatasetTask.Result, width, height, bandIds_list, xmin, xmax, ymin, ymax, hasNoData, noDataValue, sref);

         });
      }
   }
}
