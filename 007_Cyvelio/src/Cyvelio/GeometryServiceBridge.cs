using Cyvelio.GroundModel.Core_forPro3_7;
using ESRI.ArcGIS.Bridge;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System;
using System.Text.Json;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Text.Json.Nodes;

namespace Cyvelio
{
    /// <summary>
    /// Geometry Service Bridge
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class GeometryServiceBridge : ProBridgeBase
    {
        /// <summary>
        /// Construction is left to the base class.
        /// </summary>
        public GeometryServiceBridge(ChromePaneView browser, Action<string, object> requestResultcallback, ILogger logger) : base(browser, requestResultcallback, logger)
        {
        }


        /// <summary>
        /// Buffers a geometry by the specified distance.
        /// Esri::Pro: GeometryEngine.CreateBuffer
        /// </summary>
        public string buffer(string geometryType, string geometry, double distance, bool geodesic)
        {
            // Geometry engine calls run on the CIM thread; the result is returned as a JSON object
            // so it serialises as nested JSON rather than a quoted string.
            var task = QueuedTask.Run(() =>
            {
                var inputGeometry = FeatureClassUtils.jsonToGeometry(geometryType, geometry);

                ArcGIS.Core.Geometry.Geometry bgeometry = null;
                if (geodesic)
                {
                    // The geodesic buffer takes its distance in meters; the planar buffer uses the
                    // geometry's own spatial reference units.
                    bgeometry = GeometryEngine.Instance.GeodesicBuffer(inputGeometry, distance);
                }
                else
                {
                    bgeometry = GeometryEngine.Instance.Buffer(inputGeometry, distance);
                }

                // A null buffer result would throw here on ToJson.
                return JsonSerializer.Deserialize<JsonObject>(bgeometry.ToJson())!;

    
            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }

        /// <summary>
        /// Indicates if geometry1 intect geometry2 (polygons required)
        /// Esri::Pro: GeometryEngine.Intersects
        /// </summary>
        public string intersects(string geometryType1, string geometry1, string geometryType2, string geometry2)
        {
            var task = QueuedTask.Run(() =>
            {
                var inputGeometry1 = FeatureClassUtils.jsonToGeometry(geometryType1, geometry1);
                var inputGeometry2 = FeatureClassUtils.jsonToGeometry(geometryType2, geometry2);

                // Input types may differ; the two geometries are compared as given.
                bool intersect = GeometryEngine.Instance.Intersects(inputGeometry1, inputGeometry2);

                return intersect;
            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }

        /// <summary>
        /// Calculates the intersection of two geometries
        /// Esri::Pro: GeometryEngine.Intersection
        /// </summary>
        public string intersection(string geometryType1, string geometry1, string geometryType2, string geometry2)
        {
            var task = QueuedTask.Run(() =>
            {
                var inputGeometry1 = FeatureClassUtils.jsonToGeometry(geometryType1, geometry1);
                var inputGeometry2 = FeatureClassUtils.jsonToGeometry(geometryType2, geometry2);

                var intersect = ArcGIS.Core.Geometry.GeometryEngine.Instance.Intersection(inputGeometry1, inputGeometry2);

                // Two disjoint inputs give an empty geometry, which still serialises.
                return JsonSerializer.Deserialize<JsonObject>(intersect.ToJson())!;
            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }

        /// <summary>
        /// nput geometry is generalized using the specified maximum deviation. This will result in a simplified geometry with vertices removed such that it is within the maximum allowable offset from the original geometry.
        /// Esri::Pro: GeometryEngine.Generalize
        /// </summary>
        public string generalize(string geometryType, string geometry, double maxDeviation)
        {
            var task = QueuedTask.Run(() =>
            {
                var inputGeometry = FeatureClassUtils.jsonToGeometry(geometryType, geometry);

                // The false, false arguments turn off the remove-degenerate-parts and
                // preserve-curves options of Generalize.
                var gen = GeometryEngine.Instance.Generalize(inputGeometry, maxDeviation, false, false);

                return JsonSerializer.Deserialize<JsonObject>(gen.ToJson())!;
    
            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }

        /// <summary>
        /// Densify any line or polygon geometry over which the input geometry is defined.
        /// Esri::Pro: GeometryEngine.DensifyByLength
        /// </summary>
        public string densify(string geometryType, string geometry, double maxSegmentLength)
        {
            var task = QueuedTask.Run(() =>
            {
                var inputGeometry = FeatureClassUtils.jsonToGeometry(geometryType, geometry);

                // A non-positive segment length is passed straight to the engine.
                var gen = GeometryEngine.Instance.DensifyByLength(inputGeometry, maxSegmentLength);

                return JsonSerializer.Deserialize<JsonObject>(gen.ToJson())!;
              
            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }

        /// <summary>
        /// Accepts either a bare wkid number such as 4326 or an object with a wkid or wkt; wkid
        /// wins if both are present.
        /// </summary>
        private static SpatialReference ParseSpatialReference(string srJson)
        {
            var srNode = System.Text.Json.Nodes.JsonNode.Parse(srJson);
            if (srNode is JsonValue srValue)
            {
                return SpatialReferenceBuilder.CreateSpatialReference(srValue.GetValue<int>());
            }
            // AsObject throws if the JSON is an array or other non-object node.
            var srObj = srNode.AsObject();
            if (srObj.TryGetPropertyValue("wkid", out var wkid))
            {
                return SpatialReferenceBuilder.CreateSpatialReference(wkid.GetValue<int>());
            }
            if (srObj.TryGetPropertyValue("wkt", out var wkt))
            {
                return SpatialReferenceBuilder.CreateSpatialReference(wkt.GetValue<string>());
            }
            throw new Exception($"Cannot parse spatial reference: {srJson}");
        }

        /// <summary>
        /// Projects geometry1 from spatial reference 1 to spatial reference 2.
        /// Esri::Pro: GeometryEngine.Project
        /// </summary>
        public string project(string geometriesJson, string inSRJson, string outSRJson)
        {
            var task = QueuedTask.Run(() =>
            {
                var inputObj = JsonSerializer.Deserialize<JsonObject>(geometriesJson)!;
                var geometryType = inputObj["geometryType"]!.GetValue<string>();
                // Input is one geometry type shared by all items in the geometries array.
                var geoms = inputObj["geometries"]!.AsArray();

                var outSR = ParseSpatialReference(outSRJson);

                var resultArray = new JsonArray();
                foreach (var geomNode in geoms)
                {
                    // clone and ensure it has the input spatial reference
                    var geomObj = geomNode!.DeepClone()!.AsObject();
                    geomObj["spatialReference"] = JsonNode.Parse(inSRJson);
                    var geometryJson = geomObj.ToJsonString();

                    var inputGeometry = FeatureClassUtils.jsonToGeometry(geometryType, geometryJson);
                    // One output spatial reference is parsed once and reused for every geometry.
                    var projected = GeometryEngine.Instance.Project(inputGeometry, outSR);
                    resultArray.Add(JsonSerializer.Deserialize<JsonNode>(projected.ToJson())!);
                }

                var resultObj = new JsonObject();
                // Result order matches input order.
                resultObj["geometries"] = resultArray;
                return resultObj;
            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }

        /// <summary>
        /// Computes the length of a polyline or the perimeter of a polygon. 
        /// This method can compute either the planar or the geodesic length, depending on the value of the geodesic parameter.
        /// Esri::Pro: GeometryEngine.Length, GeometryEngine.GeodesicLength
        /// </summary>
        public string polylineLength(string geometryType, string geometry, int lengthUnit, bool geodesic)
        {
            var task = QueuedTask.Run(() =>
            {
                var inputGeometry = FeatureClassUtils.jsonToGeometry(geometryType, geometry);
                if (geodesic)
                {
                    // lengthUnit is a linear unit factory code and applies only to the geodesic
                    // length; planar length is in the geometry's own units.
                    var linearUnit = LinearUnit.CreateLinearUnit(lengthUnit);
                    var geodesicLength = ArcGIS.Core.Geometry.GeometryEngine.Instance.GeodesicLength(inputGeometry, linearUnit);
                    return geodesicLength;
                }
                else
                {
                    var planarLength = ArcGIS.Core.Geometry.GeometryEngine.Instance.Length(inputGeometry);
                    return planarLength;
                }

            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }

        /// <summary>
        /// Calculates the shortest distance between any two points on a pair of given geometries. 
        /// If at least one of the geometries contains a set of points, the nearest two points between both inputs are calculated.
        /// Esri::Pro: GeometryEngine.Distance, GeometryEngine.GeodesicDistance
        /// </summary>
        public string distance(string geometryType1, string geometry1, string geometryType2, string geometry2, int distanceUnit, bool geodesic)
        {
            var task = QueuedTask.Run(() =>
            {
                // Both inputs are passed to the engine as general geometries, so any
                // geometry type the summary allows is accepted.
                var inputMapPoints1 = FeatureClassUtils.jsonToGeometry(geometryType1, geometry1);
                var inputMapPoints2 = FeatureClassUtils.jsonToGeometry(geometryType2, geometry2);

                if (geodesic)
                {
                    // distanceUnit applies only to the geodesic distance; planar distance uses the
                    // spatial reference units.
                    var linearUnit = LinearUnit.CreateLinearUnit(distanceUnit);
                    var geodesicDistance = ArcGIS.Core.Geometry.GeometryEngine.Instance.GeodesicDistance(inputMapPoints1, inputMapPoints2, linearUnit);
                    return geodesicDistance;
                }
                else
                {
                    var distance = ArcGIS.Core.Geometry.GeometryEngine.Instance.Distance(inputMapPoints1, inputMapPoints2);
                    return distance;
                }

            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }
    }
}
