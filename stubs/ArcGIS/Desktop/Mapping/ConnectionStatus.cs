// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.ConnectionStatus): whether a layer
// reaches its data source.
namespace ArcGIS.Desktop.Mapping
{
    public enum ConnectionStatus { Valid, Broken, BrokenSilent, BrokenVersion }
}
