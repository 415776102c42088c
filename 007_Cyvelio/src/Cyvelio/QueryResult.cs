/*
 * Holds one query response: its geometry type, object id field, extent, spatial reference and
 * field descriptions. The features themselves come either as attribute dictionary and JSON
 * geometry pairs or as a list of object ids.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Cyvelio
{
    public struct FeaturePair
    {
        public Dictionary<string, object?>? attributes { get; set; }
        public JsonObject? geometry { get; set; }
    }

    public class QueryResult
    {
        public string ArcGISProGeometryType { get; set; }
        public string geometryType
        {
            get => ArcGISProGeometryType;
            // Values that lack the "esri" prefix get "esriGeometry" added, so "Point" becomes
            // "esriGeometryPoint". The value must not be null.
            set
            {
                if (!value.StartsWith("esri"))
                    ArcGISProGeometryType = "esriGeometry" + value;
                else
                    ArcGISProGeometryType = value;
            }
        }
        public string objectIdFieldName { get; set; }
        public JsonObject? extent { get; set; }
        public List<SimpleFieldDescription>? fields { get; set; }

        public List<FeaturePair>? features { get; set; }
        public List<long>? objectIds { get; set; }
        public JsonObject? spatialReference { get; set; }
    }
}
