// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.MapPropertyChangedEventArgs).
namespace ArcGIS.Desktop.Mapping.Events
{
    public class MapPropertyChangedEventArgs : EventArgs
    {
        public MapPropertyChangedEventArgs(IEnumerable<Map> maps) { Maps = maps.ToList(); }

        public IReadOnlyList<Map> Maps { get; }
    }
}
