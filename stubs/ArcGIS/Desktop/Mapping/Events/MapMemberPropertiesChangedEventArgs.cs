// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.Events.MapMemberPropertiesChangedEventArgs):
// the map members whose properties changed.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Mapping.Events
{
    public class MapMemberPropertiesChangedEventArgs : EventArgs
    {
        public MapMemberPropertiesChangedEventArgs(IEnumerable<MapMember> mapMembers)
        {
            MapMembers = new List<MapMember>(mapMembers);
        }

        public IReadOnlyList<MapMember> MapMembers { get; }
    }
}
