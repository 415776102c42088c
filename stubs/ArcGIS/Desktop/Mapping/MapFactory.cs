// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapFactory): creates a map in the
// current project, as the host does when the user inserts a new map.
using System.Text.RegularExpressions;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;

namespace ArcGIS.Desktop.Mapping
{
    public sealed class MapFactory
    {
        private static readonly object _lock = new object();
        private static int _count;

        public static MapFactory Instance { get; } = new MapFactory();

        /// <summary>
        /// A new map of the open project. The first map's CIM folder is "map", later ones "map1",
        /// "map2" ...; the map's spatial reference defaults to WGS 1984 Web Mercator, as a new map
        /// in the host.
        /// </summary>
        public Map CreateMap(string name, MapType mapType = MapType.Map, SpatialReference spatialReference = null)
        {
            var folder = NextFolder();
            var project = Project.Current ?? throw new InvalidOperationException("No project is open.");
            var map = new Map(name, mapType, folder, spatialReference ?? SpatialReferenceBuilder.CreateSpatialReference(3857));
            lock (project.Items)
                project.Items.Add(new MapProjectItem(map));
            return map;
        }

        /// <summary>The CIM folder of the next new map: "map", then "map1", "map2" ...</summary>
        internal static string NextFolder()
        {
            lock (_lock)
                return _count++ == 0 ? "map" : "map" + (_count - 1);
        }
    }
}
