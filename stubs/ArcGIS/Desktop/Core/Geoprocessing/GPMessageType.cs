// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.Geoprocessing.GPMessageType).
namespace ArcGIS.Desktop.Core.Geoprocessing
{
    public enum GPMessageType { Informative, Warning, Error }
}
