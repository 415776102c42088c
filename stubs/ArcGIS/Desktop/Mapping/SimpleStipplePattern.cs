// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.SimpleStipplePattern): the fill
// pattern of a polygon symbol; Null leaves the inside unfilled.
namespace ArcGIS.Desktop.Mapping
{
    public enum SimpleStipplePattern { Null }
}
