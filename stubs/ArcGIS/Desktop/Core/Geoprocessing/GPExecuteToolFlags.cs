// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags): what
// the host does around a tool run (the stand-in has no map or project to update).
namespace ArcGIS.Desktop.Core.Geoprocessing
{
    [Flags]
    public enum GPExecuteToolFlags
    {
        None = 0,
        AddOutputsToMap = 1,
        RefreshProjectItems = 2,
        Default = AddOutputsToMap | RefreshProjectItems,
    }
}
