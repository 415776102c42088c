// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.IMapPane): a pane showing a map
// view.
namespace ArcGIS.Desktop.Mapping
{
    public interface IMapPane
    {
        MapView MapView { get; }
    }
}
