// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.IGPMessage): one message
// of a tool run.
namespace ArcGIS.Desktop.Core.Geoprocessing
{
    public interface IGPMessage
    {
        GPMessageType Type { get; }
        string Text { get; }
    }
}
