// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMBaseLayer, CIMGroupLayer,
// esriGeometryType): a layer's definition, the connection to its data and the kind of shapes a
// feature layer draws.
namespace ArcGIS.Core.CIM
{
    public class CIMBaseLayer : CIMObject
    {
        public string Name { get; set; }
        public string URI { get; set; }
        public CIMDataConnection DataConnection { get; set; }
    }

    public class CIMGroupLayer : CIMBaseLayer
    {
        /// <summary>The URIs of the layers in the group.</summary>
        public string[] Layers { get; set; }
    }

    public enum esriGeometryType
    {
        esriGeometryNull, esriGeometryPoint, esriGeometryMultipoint, esriGeometryLine, esriGeometryPolyline,
        esriGeometryPolygon, esriGeometryEnvelope, esriGeometryMultiPatch, esriGeometryBag, esriGeometryAny,
    }
}
