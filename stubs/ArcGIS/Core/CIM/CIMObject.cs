// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMObject): the base of the cartographic
// information model's objects. ToJson writes the object as CIM JSON: a "type" member with the
// class name, then its set properties in camel case.
using System.Collections;
using System.Text.Json.Nodes;

namespace ArcGIS.Core.CIM
{
    public abstract class CIMObject
    {
        public string ToJson() => ToJsonNode().ToJsonString();

        internal JsonObject ToJsonNode()
        {
            var json = new JsonObject { ["type"] = GetType().Name };
            foreach (var p in GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var value = ToNode(p.GetValue(this));
                if (value != null)
                    json[char.ToLowerInvariant(p.Name[0]) + p.Name.Substring(1)] = value;
            }
            return json;
        }

        private static JsonNode ToNode(object value) => value switch
        {
            null => null,
            CIMObject cim => cim.ToJsonNode(),
            Geometry.Geometry g => JsonNode.Parse(g.ToJson()),
            string s => JsonValue.Create(s),
            bool b => JsonValue.Create(b),
            Enum e => JsonValue.Create(e.ToString()),
            IDictionary d => new JsonObject(d.Keys.Cast<object>().Select(k => KeyValuePair.Create(k.ToString()!, ToNode(d[k])))),
            IEnumerable items => new JsonArray(items.Cast<object>().Select(ToNode).ToArray()),
            IConvertible c => JsonValue.Create(Convert.ToDouble(c, System.Globalization.CultureInfo.InvariantCulture)),
            _ => JsonValue.Create(value.ToString()),
        };
    }
}
