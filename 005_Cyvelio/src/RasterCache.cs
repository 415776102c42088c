/*
 * Keeps raster datasets in one static dictionary shared by all callers, keyed by two parts joined
 * with an underscore: a map and layer name, or a feature class name and an id.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using System.Collections.Generic;

namespace Cyvelio
{
    internal class RasterCache
    {
        static Dictionary<string, BasicRasterDataset> cacheData;

        static RasterCache()
        {
            cacheData = new Dictionary<string, BasicRasterDataset>();
        }

        internal static bool TryGetValue(FeatureClass fclass, long id, out BasicRasterDataset raster)
        {
            string key = fclass.GetName() + "_" + id;
            return cacheData.TryGetValue(key, out raster);
        }

        internal static void Add(string map, string layer, BasicRasterDataset raster)
        {
            string key = map + "_" + layer;
            // Dictionary.Add throws ArgumentException if the same map and layer pair is added a
            // second time.
            cacheData.Add(key, raster);
        }

        internal static bool TryGetValue(string map, string layer, out BasicRasterDataset raster)
        {
            string key = map + "_" + layer;
            return cacheData.TryGetValue(key, out raster);
        }
    }
}
