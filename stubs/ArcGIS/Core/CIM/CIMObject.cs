// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMObject): the base of the cartographic
// information model's objects, which serialize to JSON.
namespace ArcGIS.Core.CIM
{
    public abstract class CIMObject
    {
        public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, GetType());
    }
}
