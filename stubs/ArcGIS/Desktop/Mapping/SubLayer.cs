// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.SubLayer): a layer inside a
// service layer; it draws from its parent's source.
namespace ArcGIS.Desktop.Mapping
{
    public class SubLayer : Layer
    {
        internal SubLayer(string name, string uri, Layer parentLayer)
            : base(name, uri, parentLayer?.GetDataConnection())
        {
            ParentLayer = parentLayer;
        }

        public Layer ParentLayer { get; }
    }
}
