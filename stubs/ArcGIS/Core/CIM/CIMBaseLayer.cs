// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMBaseLayer, data connections): a
// layer's definition and the connection to its data.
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

    public abstract class CIMDataConnection : CIMObject
    {
        /// <summary>A value of the connection by key ("URL" gives a Uri); null when it has none.</summary>
        public virtual object GetValue(string key) => null;
    }

    public class CIMStandardDataConnection : CIMDataConnection
    {
        public string WorkspaceConnectionString { get; set; }
        public string Dataset { get; set; }

        /// <summary>A key of the workspace connection string ("KEY=value;KEY=value").</summary>
        public override object GetValue(string key)
        {
            foreach (var pair in (WorkspaceConnectionString ?? "").Split(';'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && string.Equals(pair[..eq].Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    var value = pair[(eq + 1)..].Trim();
                    return key.Equals("URL", StringComparison.OrdinalIgnoreCase) ? new Uri(value) : value;
                }
            }
            return null;
        }
    }

    public enum esriGeometryType
    {
        esriGeometryNull, esriGeometryPoint, esriGeometryMultipoint, esriGeometryLine, esriGeometryPolyline,
        esriGeometryPolygon, esriGeometryEnvelope, esriGeometryMultiPatch, esriGeometryBag, esriGeometryAny,
    }

    public enum MapViewingMode { Map, SceneGlobal, SceneLocal }
}
