using ArcGIS.Core.Data;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Cyvelio
{
    //To parse the json output from a feature layer query (featureserver uri)
    public class LayerInfoSubLayer
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("url")]
        public string? Url { get; set; }
    }


    public class LayerInfo
    {

        public long id { get; set; }
        public string name { get; set; }
        public string URI { get; set; }

         public string mapLayerId { get; set; }

         public bool sourceMissing { get; set; }

        /// <summary>
        /// Type of layer. Subclasses has to override this method to define the type.
        /// </summary>
        public virtual string type { get { return ""; } }

        /// <summary>
        /// The geometryType might be written with uppercase ending after  esriGeometry
        /// </summary>
        private string ArcGISProGeometryType;
        /// <summary>
        /// Normalises short names such as "Polyline" to "esriGeometryPolyline". A null value
        /// throws.
        /// </summary>
        public string geometryType
        {
            get { return ArcGISProGeometryType; }
            // Only the "esri" prefix is checked, so the rest of the name is stored as given.
            set { if (!value.StartsWith("esri")) ArcGISProGeometryType = "esriGeometry" + value; else ArcGISProGeometryType = value; }
        }

        public JsonObject? spatialReference { get; set; }
        public JsonObject? extent { get; set; }
        public List<LayerInfoSubLayer> subLayers { get; set; }
        public string parentLayerId { get; set; }
    }



    //Inherits from LayerInfo in part to be able to give it the type name "Group Layer"
    public class GroupLayerInfo : LayerInfo
    {
        public override string type
        {
            get { return "Group Layer"; }
        }
    }

    //Inherits from LayerInfo in part to be able to give it the type name "Feature Layer"
    public class FeatureClassInfo : LayerInfo
    {
        public string objectIdFieldName { get; set; }

        public string displayField { get; set; }

        public override string type
        {
            get { return "Feature Layer"; }
        }


        public List<SimpleFieldDescription> fields { get; set; }
    }
}
