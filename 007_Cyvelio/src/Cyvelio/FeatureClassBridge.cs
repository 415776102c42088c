/*
 * Exposes feature-class operations to browser script through a COM-visible bridge, addressing data
 * by geodatabase or file path rather than by map layer. Each public method takes string or numeric
 * arguments, starts a task that reads or edits the data, and returns the JSON string that
 * TaskToJSONString builds from that task. Geodatabase and shapefile locations usually arrive as
 * URIs and are turned into local paths with Uri.LocalPath before opening. Work that touches
 * geodatabase objects is queued with QueuedTask.Run, while OpenVDS and volume reads use
 * BackgroundTask.Run with no progressor.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Threading.Tasks;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using ArcGIS.Core.Data.DDL;

namespace Cyvelio
{
    /// <summary>
    /// AutoDual together with ComVisible publishes the public methods as a COM dual interface, so
    /// callers can invoke them late-bound by name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class FeatureClassBridge : ProBridgeBase
	{
		public FeatureClassBridge(ChromePaneView browser, Action<string,Object> requestResultcallback, ILogger logger) : base(browser, requestResultcallback, logger)
		{
		}

        public string Info(string gdb=null, string featureclass=null)
        {
            Task<FeatureClassInfo> t;
            if (gdb != null)
            {
                var gdbUri = new Uri(gdb);
                t = GDBInfo.GetInfo(gdbUri.LocalPath, featureclass);
            }
            else
            {
                var flUri = new Uri(featureclass);
                var flPath = flUri.LocalPath;
                // Opening the shapefile and reading its info are queued because ArcGIS Pro data
                // access has to run on its main CIM thread.
                t = QueuedTask.Run(() => {
                    return FeatureClassUtils.FeatureClassGetInfo( FeatureClassUtils.OpenShapefile(flPath) );
                } );
            }

            return TaskToJSONString(t, System.Reflection.MethodBase.GetCurrentMethod() );

          }

        /// <summary>
        /// Same split as Info, except that gdb counts as absent when it is either null or empty;
        /// filters arrive as strings, with objectIds as an ID list, geometry as JSON of the named
        /// geometryType, and outSR as spatial-reference JSON.
        /// </summary>
        public string Query(string gdb, string featureclass, string where, string outFields,
            bool returnGeometry=false, string outSR = "",
            string objectIds = "", bool returnIdsOnly = false, bool returnCountOnly = false,
            string geometryType = "", string geometry = "", string spatialRel = "")
        {

            List<long> idList = null;
            // Only null skips parsing, so the default empty string still goes through
            // OidsFromString.
            if (objectIds != null)
            {
                idList = WebApiUtils.OidsFromString(objectIds);
            }

            Geometry filterGeometry = null;
            SpatialRelationship spaRel = FeatureClassUtils.stringToSpatialRelationship(spatialRel);
            // An empty geometry string means no spatial filter, but spaRel is still derived from
            // spatialRel and passed along either way.
            if ( geometry != "")
            {
                filterGeometry = FeatureClassUtils.jsonToGeometry(geometryType, geometry);
            }

            SpatialReference outSR_ = null;
            // With an empty or null outSR, a null spatial reference is passed down.
            if (! string.IsNullOrEmpty(outSR))
            {
                outSR_ = SpatialReferenceBuilder.FromJson(outSR);
            }



            Task<QueryResult> t;
            if( (gdb != null) && (gdb != "") )
            {
                var gdbUri = new Uri(gdb);
                t = GDBInfo.Query(gdbUri.LocalPath, featureclass, where, 
                    WebApiUtils.OutFieldsFromString(outFields), returnGeometry,outSR_,
                    idList, returnIdsOnly, returnCountOnly, filterGeometry, spaRel);
            }
            else
            {
                t = QueuedTask.Run(() =>
                {
                    // Unlike the geodatabase branch, the URI is parsed inside the queued task, so
                    // a malformed featureclass value fails within the task rather than before it
                    // starts.
                    var flUri = new Uri(featureclass);
                    var flPath = flUri.LocalPath;
                    // The opened shapefile is cast to Table for FeatureClassDoQuery.
                    return FeatureClassUtils.FeatureClassDoQuery( (Table) FeatureClassUtils.OpenShapefile(flPath), 
                        where, WebApiUtils.OutFieldsFromString(outFields), returnGeometry, outSR_,
                        idList, returnIdsOnly, returnCountOnly, filterGeometry, spaRel);
                });
            }

     
            string jsonResult = "";
            // This call passes two extra arguments, true and the empty jsonResult, which the other
            // TaskToJSONString calls in this file omit.
            jsonResult = TaskToJSONString(t, System.Reflection.MethodBase.GetCurrentMethod(), true, jsonResult);
            return jsonResult;
        }

        /// <summary>
        /// Geometry is read with PolylineBuilderEx, so newFeatureGeometry must be polyline JSON;
        /// attributes are a JSON object whose values stay as JsonElement. gdb goes to
        /// TableConnection as given, without the URI-to-path step used by Info and Query.
        /// </summary>
        public string AddFeature(string gdb, string featureclass, string newFeatureGeometry, string newFeatureAttributes)
        {
            var t = QueuedTask.Run(() =>
            {
                var p = PolylineBuilderEx.FromJson(newFeatureGeometry);
                Dictionary<string, JsonElement> newFeatureAttributesDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(newFeatureAttributes);
                // The using block disposes the connection as soon as the add returns or throws.
                using (var tc = new TableConnection(gdb, featureclass))
                {
                    return LayerUtils.FeatureClassAddFeature(tc.featureClass, p, newFeatureAttributesDict);
                }
            });

            return TaskToJSONString(t, System.Reflection.MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// Same steps as AddFeature, applied to the existing row objectId; the geometry again has
        /// to be polyline JSON.
        /// </summary>
        public string ModifyFeature(string gdb, string featureclass, long objectId, string newFeatureGeometry, string newFeatureAttributes)
        {
            var t = QueuedTask.Run(() =>
            {
                var p = PolylineBuilderEx.FromJson(newFeatureGeometry);
                Dictionary<string, JsonElement> newFeatureAttributesDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(newFeatureAttributes);
                using (var tc = new TableConnection(gdb, featureclass))
                {
                    return LayerUtils.FeatureClassModifyFeature(tc.featureClass, objectId, p, newFeatureAttributesDict);
                }
            });

            return TaskToJSONString(t, System.Reflection.MethodInfo.GetCurrentMethod());
        }


        public string GetSeismicLineData(string gdb, string featureclass, string url, string type
            , int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
        {
            string jsonResult;
            // type is matched case-sensitively. OpenVDS reads straight from url on a background
            // thread without opening gdb, while any other type opens the feature class on the
            // queued thread and reads the raster dataset through it.
            if (type == "OpenVDS")
            {
                var task = BackgroundTask.Run(() =>
                {
                    return SeismicLineData.ReadRasterDataFromUrlVDS(url, width, height, traceMin, traceMax, sampleMin, sampleMax);
                }, BackgroundProgressor.None);
                jsonResult = TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
            }
            else
            {
                var rasterTask = QueuedTask.Run(() =>
                {
                    using (var tc = new TableConnection(gdb, featureclass))
                    {
                        return SeismicLineData.ReadRasterDataFromUrlRasterDataset(tc.featureClass, url, width, height, traceMin, traceMax, sampleMin, sampleMax);
                    }
                });
                jsonResult = TaskToJSONString(rasterTask, System.Reflection.MethodInfo.GetCurrentMethod());
            }
            return jsonResult;
        }

        public string GetSeismicVolumeData(string gdb, string featureclass, string dataUrl, int lod, int I0, int J0, int K0, int NI, int NJ, int NK)
        {

            // The reader is created from dataUrl alone, and the sub-volume starts at index (I0,
            // J0, K0) with size (NI, NJ, NK) at level of detail lod.
            var task = BackgroundTask.Run(() =>
            {
                VolumeReader.VolumeReader volumeReader = VolumeReaderFactory.CreateVolumeReaderFromURL(dataUrl);
                // For example, NI=0, NJ=64, NK=128 reads a single 1x64x128 slice; negative sizes
                // are left unchanged.
                NI = NI == 0 ? 1 : NI;   // If NI is 0, set it to 1
                NJ = NJ == 0 ? 1 : NJ;   // If NJ is 0, set it to 1
                NK = NK == 0 ? 1 : NK;   // If NK is 0, set it to 1
                // Origin and shape are widened to long and kept in I, J, K order for
                // ReadRawRasterData.
                long[] origin = new long[] {I0,J0,K0};
                long[] shape =  new long[] {NI,NJ,NK};
                return volumeReader.ReadRawRasterData(origin, shape, lod);
            }, BackgroundProgressor.None);
            return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
        }



        public string SeismicInfo(string gdb, string featureclass, string objectIds)
        {
            var seismicInfoTask = QueuedTask.Run(() =>
            {
                // gdb is converted from URI to local path inside the queued task, so a malformed
                // URI fails within the task.
                var gdbUri = new Uri(gdb);
                var path = gdbUri.LocalPath;
                var oidList = WebApiUtils.OidsFromString(objectIds);
                return SeismicLineInfoHelper.ReadFromGDBFeatureClass(path, featureclass, oidList);

            });
            return TaskToJSONString(seismicInfoTask, System.Reflection.MethodInfo.GetCurrentMethod());
        }


    }

}
