// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.FieldDescription): a field as a
// layer shows it.
using ArcGIS.Core.Data;

namespace ArcGIS.Desktop.Mapping
{
    public sealed class FieldDescription
    {
        internal FieldDescription(string name, string alias, FieldType type)
        {
            Name = name;
            Alias = alias;
            Type = type;
        }

        public string Name { get; }
        public string Alias { get; set; }
        public FieldType Type { get; }
        public bool IsVisible { get; set; } = true;
    }
}
