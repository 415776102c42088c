// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags): what
// the host does with a tool's outputs.
namespace ArcGIS.Desktop.Core.Geoprocessing
{
    [Flags]
    public enum GPExecuteToolFlags
    {
        None = 0,
        AddOutputsToMap = 1,
        RefreshProjectItems = 2,
        GPThread = 4,
        AddToHistory = 8,
        Default = AddOutputsToMap | RefreshProjectItems | GPThread | AddToHistory,
    }
}
