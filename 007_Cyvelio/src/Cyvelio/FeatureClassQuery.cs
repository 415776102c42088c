/*
 * Holds the parts of a JSON-shaped feature query result: geometry type, object-ID field name,
 * extent, fields, features, object IDs and spatial reference. geometryType is a normalizing view
 * over ArcGISProGeometryType, so both names read the same stored value.
 */
using System;
using ArcGIS.Core;
using ArcGIS.Core.Geometry;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;

namespace Cyvelio
{
    public class FeatureClassQuery
    {
        public FeatureClassQuery()
        {
        }

        public string ArcGISProGeometryType { get; set; }
        public string geometryType 
        { 
            get {
                return ArcGISProGeometryType;
            }
            set
            {
                // A short name gets the prefix, so "Polyline" is stored as "esriGeometryPolyline",
                // while "esriGeometryPoint" is kept as given. A null value throws here.
                if (!value.StartsWith("esri"))
                {
                    ArcGISProGeometryType = "esriGeometry" + value;
                }
                else
                {
                    ArcGISProGeometryType = value;
                }
                return;
            } 
        }

        public string objectIdFieldName { get; set; }

        public JsonObject extent { get; set; }

        public List<SimpleFieldDescription> fields { get; set; }

        public List<FeaturePair> features { get; set; }

        public List<long> objectIds { get; set; } 

        public JsonObject spatialReference { get; set; }

    }
}
