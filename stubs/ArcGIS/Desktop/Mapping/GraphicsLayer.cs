// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.GraphicsLayer): a layer of
// graphic elements.
namespace ArcGIS.Desktop.Mapping
{
    public class GraphicsLayer : Layer
    {
        internal GraphicsLayer(string name, string uri) : base(name, uri, null)
        {
        }
    }
}
