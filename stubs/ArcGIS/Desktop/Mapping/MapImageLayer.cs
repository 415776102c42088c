// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.MapImageLayer): a layer drawn by a
// map service.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public class MapImageLayer : Layer
    {
        internal MapImageLayer(string name, string uri, CIMDataConnection dataConnection)
            : base(name, uri, dataConnection)
        {
        }
    }
}
