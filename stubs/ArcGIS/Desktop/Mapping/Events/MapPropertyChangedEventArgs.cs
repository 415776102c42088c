// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.MapPropertyChangedEventArgs):
// the maps whose properties changed.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Mapping.Events
{
    public class MapPropertyChangedEventArgs : EventArgs
    {
        public MapPropertyChangedEventArgs(IEnumerable<Map> maps)
        {
            Maps = new List<Map>(maps);
        }

        public IReadOnlyList<Map> Maps { get; }
    }
}
