// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMDataConnection): where a layer's data
// comes from.
namespace ArcGIS.Core.CIM
{
    public abstract class CIMDataConnection
    {
        /// <summary>The connection's property of that name (e.g. URL of a service connection); null when it has none.</summary>
        public object GetValue(string name) => GetType().GetProperty(name)?.GetValue(this);
    }
}
