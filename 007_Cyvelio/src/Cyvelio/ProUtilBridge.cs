/*
 * Utility calls for the browser pane: writing base64 data to a file inside a folder, getting a
 * token for a service URL, and adding a feature with an optional attachment to a feature class
 * described by a serialized ProInputItem. The token and feature work run inside QueuedTask.Run,
 * and their tasks go to TaskToJSONString. saveBlobAsFile runs synchronously and serializes its own
 * success object. AddFeature reshapes the incoming geometry to fit the feature class's shape type,
 * adds the feature, then updates the data source for the item.
 */
using Cyvelio.GroundModel.Core_forPro3_7;
using ESRI.ArcGIS.Bridge;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using ArcGIS.Core.Data;
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Utilities;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Text.Json.Serialization;
using static Cyvelio.ProInputItem;
using ArcGIS.Core.Geometry;
using PARADOX.DataAccess.Common;

using ArcGIS.Desktop.Mapping;

namespace Cyvelio
{
    /// <summary>
    /// Additional utilites needed by GCGM 
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ProUtilBridge : ProBridgeBase
    {

        public ProUtilBridge(ChromePaneView browser, Action<string, object> requestResultcallback, ILogger logger) : base(browser, requestResultcallback, logger)
        {
        }


        /// <summary>
        /// Saves a base64 string as a local file to a folder.
        /// </summary>
        public string saveBlobAsFile(string data, string fileName, string folder)
        {
            // An empty folder falls back to the process's current directory. GetFullPath resolves
            // relative parts and ".." segments.
            string baseFolder = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? Directory.GetCurrentDirectory() : folder);
            // If fileName is rooted, Path.Combine returns it alone, so absolute names also pass
            // through the check below.
            string filePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFolder, fileName));
            // The trailing separator stops a base of C:\data from accepting C:\data2\x.txt.
            // Likewise, a fileName of ..\x.txt resolves to C:\x.txt and fails the test.
            string basePrefix = System.IO.Path.TrimEndingDirectorySeparator(baseFolder) + System.IO.Path.DirectorySeparatorChar;
            // The comparison ignores letter case. An empty fileName resolves to the base folder
            // itself, which lacks the trailing separator and is therefore rejected.
            if (!filePath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return makeErrorJson($"Invalid file name: {fileName}", this.GetType().Name, MethodBase.GetCurrentMethod().Name);
            }
            // Invalid base64 throws FormatException, and nothing here catches it. WriteAllBytes
            // replaces any existing file at the path.
            byte[] imgdata = Convert.FromBase64String(data);
            System.IO.File.WriteAllBytes(filePath, imgdata);
            return JsonSerializer.Serialize(new { success = true, message = $"File Saved" });

           
        }



        public string GetTokenForUrl(string serviceUrl)
        {
            // The token lookup runs on the QueuedTask thread, and its returned value becomes the
            // task result.
            var task = QueuedTask.Run(() =>
            {
                return GroundModelModule.GetTokenForServiceUrl(serviceUrl);
            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }

        public string AddFeature(string proInputItemJson, string newFeatureGeometry, string newFeatureAttributes, string? attachmentStr = null)
        {
            // deserialize the ProInputItem
            var member = JsonSerializer.Deserialize<ProInputItem>(proInputItemJson);
            // The ProInputItem is deserialized before the task starts, so malformed JSON throws on
            // the calling thread.
            var task = QueuedTask.Run(() =>
            {
                // open the feature class on the filegdb and add it
                using (var fcConn = ProInputItemLoader.instance.getFeatureClassConnection(member))
                {
                    // The using block disposes the connection only after the feature has been
                    // added and the data source updated.
                    var fc = fcConn.featureClass;
                    // get the filegdb
                    Geodatabase gdb = fc.GetDatastore() as Geodatabase;

                    // determine the type of Geometry: point, pline, pgon
                    var fcDef = fc.GetDefinition();
                    // This shape type decides below whether the incoming geometry must be
                    // converted.
                    var fcType = fcDef.GetShapeType();


                    // is it a polygon?
                    bool isPolygon = false;
                    {
                        // The only test is whether a "rings" property is present. Any JSON without
                        // it is parsed as a polyline.
                        using (var geomJsonDoc = System.Text.Json.JsonDocument.Parse(newFeatureGeometry))
                        {
                            if (geomJsonDoc.RootElement.TryGetProperty("rings", out _))
                            {
                                isPolygon = true;
                            }
                        }
                    }
                    // build from JSON
                    ArcGIS.Core.Geometry.Geometry geometry;
                    if (!isPolygon)
                    {
                        geometry = ArcGIS.Core.Geometry.PolylineBuilderEx.FromJson(newFeatureGeometry);
                    }
                    else
                    {
                        geometry = ArcGIS.Core.Geometry.PolygonBuilderEx.FromJson(newFeatureGeometry);
                    }

                    // convert to polyline geometry for a fc with polyline feature type
                    // for a feature source that is polygon, get the perimeter
                    var lineGeometry = geometry;
                    // is it a polygon but feature type is polyline?
                    //     get the perimeter: as polyline
                    if (geometry is Polygon && fcType == GeometryType.Polyline)
                    {
                        // Boundary returns the polygon's outline as a polyline, so the shape can
                        // be stored in a polyline feature class.
                        var lgeom = ArcGIS.Core.Geometry.GeometryEngine.Instance.Boundary(geometry as Polygon);
                        lineGeometry = lgeom;
                    }
                    // is it a polyline but feature type is polygon?
                    //     get all the points and create a polygon
                    else if (geometry is Polyline pline && fcType == GeometryType.Polygon)
                    {
                        // The new polygon keeps the spatial reference of the input line.
                        var polygonBuilder = new PolygonBuilderEx(geometry.SpatialReference);
                        // get all the points and create a polygon
                        foreach (var part in pline.Parts)
                        {
                            // Each part contributes the start point of every segment plus the end
                            // point of its last segment. For example, segments A→B and B→C give
                            // the points A, B, C.
                            var points = new List<ArcGIS.Core.Geometry.MapPoint>();
                            ArcGIS.Core.Geometry.MapPoint lastPoint = null;
                            foreach (var segment in part)
                            {
                                points.Add(segment.StartPoint);
                                lastPoint = segment.EndPoint;
                            }
                            // Ensure polygon is closed
                            if (lastPoint != null)
                            {
                                points.Add(lastPoint);
                            }
                            polygonBuilder.AddPart(points);
                        }
                        // Any other pairing of geometry and shape type is passed on unchanged.
                        lineGeometry = polygonBuilder.ToGeometry();
                    }

                    // make the attributes typed
                    var newAttrs = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(newFeatureAttributes!);
                    // Each JSON value is converted to a typed value using the feature class
                    // definition.
                    var attrTypeDict = FeatureClassUtils.jsonDictionaryToTypedDictionary(fcDef, newAttrs!);

                    // need an attachment?
                    Attachment? attch = null;
                    if (!string.IsNullOrEmpty(attachmentStr))
                    {
                        var attachment = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(attachmentStr!);
                        // The attachment JSON must contain name, contentType and data. A missing
                        // key throws KeyNotFoundException.
                        var filename = attachment!["name"].ToString();
                        var contentType = attachment!["contentType"].ToString();
                        var data = attachment!["data"].ToString();
                        var base64Data = data!;
                        var base64DataByteArray = System.Convert.FromBase64String(base64Data);
                        var bytes = new MemoryStream(base64DataByteArray);
                        // The attachment reads its content from a MemoryStream over the decoded
                        // bytes.
                        attch = new Attachment(filename, contentType, bytes);
                    }

                    // add the feature with feature class and attributes
                    var newobjectid = FeatureClassUtils.FeatureClassAddFeature(gdb!, fc, lineGeometry, attrTypeDict, attch);

                    // The item's data source is updated only after the add succeeds.
                    LayerUtils.updateDataSource(member);


                    // The new object id becomes the task result that is serialized below.
                    return newobjectid;
                }

            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }
    }



}
