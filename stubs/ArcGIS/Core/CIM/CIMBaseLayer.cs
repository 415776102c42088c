// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMBaseLayer): a layer's definition.
namespace ArcGIS.Core.CIM
{
    public class CIMBaseLayer
    {
        public string Name { get; set; }
        public CIMDataConnection DataConnection { get; set; }
    }
}
