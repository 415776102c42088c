// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapProjectItem): a map as an item
// of the project.
namespace ArcGIS.Desktop.Mapping
{
    public class MapProjectItem
    {
        private readonly Map _map;

        internal MapProjectItem(Map map) { _map = map; }

        public Map GetMap() => _map;
    }
}
