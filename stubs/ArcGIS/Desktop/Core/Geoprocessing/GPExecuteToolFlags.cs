// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags):
// how a tool run shows in the host (its messages, the map); the stand-in host shows nothing.
namespace ArcGIS.Desktop.Core.Geoprocessing
{
    [Flags]
    public enum GPExecuteToolFlags
    {
        None = 0,
    }
}
