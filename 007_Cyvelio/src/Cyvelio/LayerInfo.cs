using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ArcGIS.Core.Data;

namespace Cyvelio
{
    public class LayerInfoSubLayer
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; }
    }
    public class LayerInfo
    {
        public long id { get; set; }
        public string name { get; set; }
        public string URI { get; set; }
        /// <summary>
        /// Stays stable when the layer is renamed, so it can be found and renamed back.
        /// </summary>
        public string mapLayerId { get; set; }// This ID is given by ArcGIS to keep track of it's layers, useful for when a layer is renamed, we we can still find it and rename it back
        public bool sourceMissing { get; set; }

        // User can load layers by URL that can be a point, a line, a polygon or a raster.
        public virtual string type => "";
        private string ArcGISProGeometryType;

        // Spatial reference
        public JsonObject? spatialReference { get; set; }
        public JsonObject? extent { get; set; }

        public List<LayerInfoSubLayer> subLayers { get; set; }
        public string parentLayerId { get; set; }

        /// <summary>
        /// Values without an "esri" prefix are stored with "esriGeometry" prepended, so "Point"
        /// becomes "esriGeometryPoint"; a null value throws.
        /// </summary>
        public string geometryType
        {
            get => ArcGISProGeometryType;
            set
            {
                if (!value.StartsWith("esri"))
                {
                    ArcGISProGeometryType = "esriGeometry" + value;
                }
                else
                {
                    ArcGISProGeometryType = value;
                }
            }
        }
    }

    public class GroupLayerInfo: LayerInfo
    {
        public override string type => "Group Layer";
    }

    public class FeatureClassInfo : LayerInfo
    {
        public string objectIdFieldName { get; set; }
        public string displayField { get; set; }
        public override string type => "Feature Layer";
        public List<SimpleFieldDescription>? fields { get; set; }
    }
}
