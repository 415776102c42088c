// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapMember): a member (layer) of a
// map, known by its name and its CIM path URI.
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Mapping
{
    public abstract class MapMember : PropertyChangedBase
    {
        public string Name { get; internal set; }

        /// <summary>The member's CIM path, e.g. CIMPATH=map/layer.xml.</summary>
        public string URI { get; internal set; }

        /// <summary>The map the member is in; set when it is added to one.</summary>
        public Map Map { get; internal set; }
    }
}
