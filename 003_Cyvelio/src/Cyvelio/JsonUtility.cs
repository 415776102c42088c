/*
 * Defines the JSON shapes that describe map layers, their fields and feature query results, read
 * and written through System.Text.Json. LayerInfo is the base for group and feature layer
 * descriptions, whose read-only type property fixes the layer kind. QueryResult bundles features
 * as attribute and geometry pairs, along with field descriptions that SimpleFieldDescriptionHelper
 * builds from ArcGIS fields. Both LayerInfo and QueryResult normalise geometry type names to the
 * esriGeometry prefix on assignment.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;

using ArcGIS.Core.Geometry;
using ArcGIS.Core.Data;

namespace Cyvelio
{
    public class LayerInfoSubLayer
    {
        /// <summary>
        /// Only this class maps its properties to JSON names by attribute; the other classes spell
        /// their property names in JSON form directly.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }
    }

    public class LayerInfo
    {
        public long id { get; set; }
        public string name { get; set; }
        public string URI { get; set; }
        public string mapLayerId { get; set; }
        public bool sourceMissing { get; set; }
        /// <summary>
        /// GroupLayerInfo and FeatureClassInfo override this getter, so the value is written out
        /// but never set from JSON.
        /// </summary>
        public virtual string type { get { return ""; } }

        /// <summary>
        /// Kept as raw JSON objects, so any spatial reference or extent layout passes through
        /// unparsed.
        /// </summary>
        public JsonObject? spatialReference { get; set; }
        public JsonObject? extent { get; set; }

        public List<LayerInfoSubLayer?>? subLayers { get; set; }

        public string parentLayerId { get; set; }

        /// <summary>
        /// Being a private field, it stays out of serialized output, which carries only
        /// geometryType.
        /// </summary>
        private string ArcGISProGeometryType;
        public string geometryType
        {
            get { return ArcGISProGeometryType; }
            set
            {
                // Bare names get the esriGeometry prefix, e.g. Polygon becomes
                // esriGeometryPolygon, while names already starting with esri are kept. Assigning
                // null throws here.
                if (!value.StartsWith("esri"))
                {
                    ArcGISProGeometryType = $"esriGeometry{value}";
                }
                else
                {
                    ArcGISProGeometryType = value;
                }
            }
        }
    }
    public class GroupLayerInfo : LayerInfo
    {
        //name,type

        //both optional
        //mapLayerId

        public override string type { get { return "Group Layer"; } }
    }

    public class FeatureClassInfo : LayerInfo
    {

        //name,type,fields,geometryType

        //both optional
        // mapLayerId, sourceMissing ,

        public string objectIdFieldName { get; set; }
        public string displayField { get; set; }

        public override string type { get { return "Feature Layer"; } }
        public List<SimpleFieldDescription> fields { get; set; }
    }

    /// <summary>
    /// One feature: attribute values keyed by field name, plus its geometry as raw JSON.
    /// </summary>
    public struct FeaturePair
    {
        public Dictionary<string, object?> attributes { get; set; }
        public JsonObject? geometry { get; set; }
    }

    public class QueryResult
    {

        // attributes? ,spatialReference?,geometry? , geometryType , spatialReference?,extent?  
        // fields?, geometryProperties?, globalIdFieldName?, hasM?, hasZ?, objectIdFieldName?, 
        // resultLimit?, textEncoding?, transform?

        public string ArcGISProGeometryType { get; set; }
        /// <summary>
        /// Prefixing works as in LayerInfo.geometryType, but the backing property here is public,
        /// so serialized output carries the same value under both names.
        /// </summary>
        public string geometryType
        {
            get { return ArcGISProGeometryType; }
            set
            {
                if (!value.StartsWith("esri"))
                {
                    ArcGISProGeometryType = $"esriGeometry{value}";
                }
                else
                {
                    ArcGISProGeometryType = value;
                }
            }
        }

        public string objectIdFieldName { get; set; }
        public JsonObject? extent { get; set; }
        public List<SimpleFieldDescription>? fields { get; set; }

        public List<FeaturePair>? features { get; set; }
        public List<long>? objectIds { get; set; }

        public JsonObject? spatialReference { get; set; }

    }

    public class SimpleFieldDescription
    {
        //optional
        //editable, nullable, editFieldsInfo?,subTypeField?

        public string name { get; set; }
        public string alias { get; set; }
        public string type { get; set; }
        /// <summary>
        /// The length is held as text, e.g. a numeric field length of 255 is stored as "255".
        /// </summary>
        public string length { get; set; }
    }

    public class SimpleFieldDescriptionHelper
    {
        [System.CLSCompliant(false)]
        public static SimpleFieldDescription FromField(Field field)
        {
            var length_string = Convert.ToString(field.Length);
            return new SimpleFieldDescription()
            {
                name = field.Name,
                alias = field.AliasName,
                type = field.FieldType.ToString(),
                length = length_string
            };
        }
    }
}
