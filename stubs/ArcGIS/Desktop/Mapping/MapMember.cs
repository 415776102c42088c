// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapMember): a member (layer) of a map.
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Mapping
{
    public abstract class MapMember : PropertyChangedBase
    {
        public string Name { get; internal set; }

        public string URI { get; internal set; }

        public Map Map { get; internal set; }
    }
}
