// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapProjectItem): a map as an item of
// the project; Path is the map's CIM path.
using ArcGIS.Desktop.Core;

namespace ArcGIS.Desktop.Mapping
{
    public class MapProjectItem : Item
    {
        private readonly Map _map;

        internal MapProjectItem(Map map) : base(map.Name, "Map", map.URI, null)
        {
            _map = map;
        }

        public Map GetMap() => _map;
    }
}
