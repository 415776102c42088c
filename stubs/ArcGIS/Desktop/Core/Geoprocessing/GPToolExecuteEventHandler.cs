// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.GPToolExecuteEventHandler):
// a callback told about a running tool's events.
namespace ArcGIS.Desktop.Core.Geoprocessing
{
    public delegate void GPToolExecuteEventHandler(string eventName, object o);
}
