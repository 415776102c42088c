/*
 * Keeps opened raster datasets in one process-wide dictionary keyed by text joined with an
 * underscore, either map and layer or feature class name and id. Add throws on a key already
 * present because it uses Dictionary.Add.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;

namespace Cyvelio
{
   class RasterCache
   {

      // map,layer as index
      private static Dictionary<string, BasicRasterDataset> cacheData;

      static RasterCache()
      {
         cacheData = new Dictionary<string,BasicRasterDataset>();
      }

      internal static bool TryGetValue(FeatureClass fclass, long id, out BasicRasterDataset raster)
      {
         // Key example: class Roads with id 7 gives "Roads_7".
         var formatted_text = $"{fclass.GetName()}_{id}";
         return cacheData.TryGetValue(formatted_text, out raster);
      }

      internal static void Add(String map, string layer, BasicRasterDataset raster)
      {
         var key = map + '_' + layer;
         cacheData.Add(key, raster);
      }

      internal static bool TryGetValue(String map, string layer, out BasicRasterDataset raster)
      {
         var key = map + '_' + layer;
         return cacheData.TryGetValue(key, out raster);
      }
   }
}
