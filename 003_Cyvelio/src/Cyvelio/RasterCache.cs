using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using System.Collections.Generic;

namespace Cyvelio
{
    /*
     * Own cache system to prevent calling any map or layer properties functions in background running functions can
     * lead crash easily using RasterLayer functions like the other way round...
     */
    class RasterCache
    {
        // For grid datasets map name and layer name...
        static Dictionary<string, BasicRasterDataset> cacheData;

        static RasterCache()
        {
            cacheData = new Dictionary<string, BasicRasterDataset>();  
        }

        /// <summary>
        /// This key uses the class name and id, a different scheme from the map and layer keys,
        /// though both share one dictionary.
        /// </summary>
        internal static bool TryGetValue(FeatureClass fclass, long id, out BasicRasterDataset raster)
        {
            var key = $"{fclass.GetName()}_{id}";

            return cacheData.TryGetValue(key, out raster);
        }


        internal static void Add(string map, string layer, BasicRasterDataset raster)
        {
            var key = map + "_" + layer;
            
            // Dictionary.Add throws if the same map and layer key is added twice.
            cacheData.Add(key, raster);
        }

        internal static bool TryGetValue(string map, string layer, out BasicRasterDataset raster)
        {
            var key = map + "_" + layer;

            return cacheData.TryGetValue(key, out raster);
        }
    }
}
