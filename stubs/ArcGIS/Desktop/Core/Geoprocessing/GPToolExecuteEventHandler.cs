// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.GPToolExecuteEventHandler):
// a callback told of a running tool's messages and progress.
namespace ArcGIS.Desktop.Core.Geoprocessing
{
    public delegate void GPToolExecuteEventHandler(string eventName, object o);
}
