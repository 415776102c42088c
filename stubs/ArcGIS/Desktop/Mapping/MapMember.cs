// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapMember): a layer or table of a
// map, with its name and its CIM path URI ("CIMPATH=<map>/<member>.xml") inside that map.
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Mapping
{
    public abstract class MapMember : PropertyChangedBase
    {
        private string _name = string.Empty;

        public string Name
        {
            get => _name;
            internal set => _name = value ?? string.Empty;
        }

        public string URI { get; internal set; }

        public Map Map { get; internal set; }
    }
}
