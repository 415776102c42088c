// Stand-in for the ArcGIS Pro host SDK: a layer that is part of a composite layer (a service's
// sublayer), with the layer it belongs to. The stand-in host opens no services, so it makes none.
namespace ArcGIS.Desktop.Mapping
{
    public class SubLayer : Layer
    {
        public Layer ParentLayer { get; internal set; }
    }
}
