// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapProjectItem): the project item
// of a map; its Path is the map's CIM path URI.
using ArcGIS.Desktop.Core;

namespace ArcGIS.Desktop.Mapping
{
    public sealed class MapProjectItem : Item
    {
        private readonly Map _map;

        internal MapProjectItem(Map map) : base(map.Name, map.URI, "Map")
        {
            _map = map;
        }

        public Map GetMap() => _map;
    }
}
