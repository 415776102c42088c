/*
 * Holds a feature query result as plain properties: field descriptions, features as attribute
 * dictionaries with optional geometry JSON, object ids, a count, the extent and the spatial
 * reference.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Cyvelio
{
    public struct FeaturePair
    {
        public Dictionary<string, object> attributes { get; set; }
        public JsonObject? geometry { get; set; }
    }

    public class QueryResult
    {
        /// <summary>
        /// The geometryType might be written with uppercase ending after  esriGeometry
        /// </summary>
        public string ArcGISProGeometryType { get; set; }

        /// <summary>
        /// Stores the value with an "esriGeometry" prefix unless it already starts with "esri", so
        /// "Point" reads back as "esriGeometryPoint".
        /// </summary>
        public string geometryType
        {
            get { return ArcGISProGeometryType; }
            set { if (!value.StartsWith("esri")) ArcGISProGeometryType = "esriGeometry" + value; else ArcGISProGeometryType = value; }
        }
        public string objectIdFieldName { get; set; }

        public JsonObject? extent { get; set; }

        public List<SimpleFieldDescription> fields { get; set; }

        public List<FeaturePair> features { get; set; }

        public List<long> objectIds { get; set; }

        public long? count { get; set; }

        public JsonObject? spatialReference { get; set; }
    }

}
