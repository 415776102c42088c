/*
 * Offers browser-callable operations like those of FeatureClassBridge, but reaches data through
 * layers looked up by name with findLayerByName. Most methods first resolve the layer and cast it
 * to FeatureLayer, returning a makeErrorJson string at once when that gives null; otherwise they
 * start a task and return the JSON that TaskToJSONString builds from it. Layer, selection and
 * geodatabase work runs through QueuedTask.Run, while OpenVDS line reads and volume reads use
 * BackgroundTask.Run. GetSelection returns nothing and instead reports the selection by
 * dispatching a row-selected event on the pane's view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ArcGIS.Desktop.Core.Events;
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Core.Geometry;
using System.Text.Json.Nodes;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Threading.Tasks;
using Cyvelio.VolumeReader;
using ArcGIS.Desktop.Framework;

namespace Cyvelio
{
    /// <summary>
    /// AutoDual and ComVisible publish these methods as a COM dual interface, in the same way as
    /// FeatureClassBridge.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
	public class FeatureLayerBridge : ProBridgeBase
	{
		public FeatureLayerBridge(ChromePaneView browser, Action<string,Object> requestResultcallback, ILogger logger) : base(browser, requestResultcallback, logger)
		{
		}

        /// <summary>
        /// The layer must be a FeatureLayer; a missing layer and a layer of another type both
        /// produce the same "Layer not found" error.
        /// </summary>
        public string Info(string mapname, string layer)
        { 
            var flayer = findLayerByName(layer) as FeatureLayer;
            if (flayer == null)
            {
                // The error is returned directly rather than through a task, carrying the message,
                // this class's name and the method name.
                return makeErrorJson("Layer not found: " + layer, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            var info = LayerUtils.InfoFromFeatureLayer(flayer);
            return TaskToJSONString(info, System.Reflection.MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// Any layer type is accepted here, because the lookup result is used without a
        /// FeatureLayer cast.
        /// </summary>
        public string GetMetadata(string mapname, string layername)
        {
            var layer = findLayerByName(layername);
            if (layer == null)
            {
                return makeErrorJson("Layer not found: " + layername, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            var task = LayerUtils.GetMetadata(layer);
            return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
        }

        public string SetMetadata(string mapname, string layername, string domain, string unit)
        {
            var layer = findLayerByName(layername);
            if (layer == null)
            {
                return makeErrorJson("Layer not found: " + layername, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            UnitDimension udim;
            // Parsing ignores case, and an unrecognised or null string falls back to Unknown
            // instead of failing; Enum.TryParse also accepts numeric text, so a digit string maps
            // to that underlying value even when no member is defined for it.
            udim = Enum.TryParse<UnitDimension>(domain, ignoreCase:true, out UnitDimension result) ? result : UnitDimension.Unknown;

            ZUnit unitType;
            unitType = Enum.TryParse<ZUnit>(unit, ignoreCase: true, out ZUnit result1) ? result1 : ZUnit.Unknown;

            // Both values go to SetMetadata even when both have fallen back to Unknown.
            var task = LayerUtils.SetMetadata(layer, udim, unitType);
            return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// Mirrors FeatureClassBridge.Query, with the extra options distance, maxAllowableOffset,
        /// returnExtentOnly, returnEnvelope and units handed unchanged to QueryFromFeatureLayer.
        /// </summary>
        public string Query(string mapname, string layer, string where, 
            string outFields = null, bool returnGeometry = false, string outSR = "",
            string objectIds = "", bool returnIdsOnly = false, bool returnCountOnly = false,
            string geometryType = "", string geometry = "", string spatialRel = "",
            double distance = 0, double maxAllowableOffset = 0 ,bool returnExtentOnly = false, bool returnEnvelope = false,
            string units = "")
        {

            List<long> oidList = null;
            // Only null skips parsing, so the default empty string still goes through
            // OidsFromString.
            if (objectIds != null)
            {
                oidList = WebApiUtils.OidsFromString(objectIds);
            }

            Geometry filterGeometry = null;
            SpatialRelationship spaRel = FeatureClassUtils.stringToSpatialRelationship(spatialRel);
            // An empty geometry string means no spatial filter, while spaRel is derived from
            // spatialRel either way.
            if (geometry != "")
            {
                filterGeometry = FeatureClassUtils.jsonToGeometry(geometryType,geometry);
            }

            SpatialReference outSR_ = null;
            if (!string.IsNullOrEmpty(outSR))
            {
                outSR_ = SpatialReferenceBuilder.FromJson(outSR);
            }

            // The layer is looked up only after the filters are parsed, so malformed geometry or
            // spatial-reference JSON throws here before a missing layer could be reported.
            var flayer = findLayerByName(layer) as FeatureLayer;
            if (flayer == null)
            {
                return makeErrorJson("Layer not found: " + layer, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            var task = LayerUtils.QueryFromFeatureLayer(flayer, where,
                WebApiUtils.OutFieldsFromString(outFields), returnGeometry, outSR_,
                oidList, returnIdsOnly, returnCountOnly, filterGeometry, spaRel, distance, maxAllowableOffset, returnExtentOnly, returnEnvelope, units);

            return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// Nothing is returned to the caller; the selected object IDs reach the browser as a
        /// row-selected event, and a missing or non-feature layer is only logged as a warning.
        /// </summary>
        public void GetSelection(string mapname, string layer)
        {
            var fl = findLayerByName(layer) as FeatureLayer;
            if (fl == null)
            {
                GetLogger().LogWarning("Layer not found: " + layer);
                return;
            }

            // The view model is read from the browser's DataContext on the calling thread, before
            // the work is queued.
            ChromePaneViewModel browserModel = Browser.DataContext as ChromePaneViewModel;

            // The task is neither awaited nor returned, so the method returns before the selection
            // is read, and any exception inside stays with the task.
            QueuedTask.Run(() =>
            {
                // Layer selection has to be read on the queued thread, and its object IDs are
                // gathered into a list before dispatch.
                List<long> selectedOids = fl.GetSelection().GetObjectIDs().ToList<long>();
                browserModel.dispatchRowSelectedEvent(fl, selectedOids);
            });
        }

        /// <summary>
        /// Unlike FeatureClassBridge.AddFeature, geometry is parsed with
        /// GeometryEngine.ImportFromJson using default flags, so any Esri JSON geometry type is
        /// accepted; the task yields the nullable long returned by FeatureLayerAddFeature.
        /// </summary>
        public string AddFeature(string mapname, string layer, string newFeatureGeometry, string newFeatureAttributes)
        {
            var fl = findLayerByName(layer) as FeatureLayer;
            if (fl == null)
            {
                return makeErrorJson("Layer not found: " + layer, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            Task<long?> t = QueuedTask.Run(() =>
            {
                var geometry = ArcGIS.Core.Geometry.GeometryEngine.Instance.ImportFromJson(JsonImportFlags.JSONImportDefaults, newFeatureGeometry);
                Dictionary<string, JsonElement> newFeatureAttributesDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(newFeatureAttributes);
                return LayerUtils.FeatureLayerAddFeature(fl, geometry, newFeatureAttributesDict);
            });
            return TaskToJSONString(t, System.Reflection.MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// Same parsing as AddFeature, applied to the existing row objectId; the task yields the
        /// bool returned by FeatureLayerModifyFeature.
        /// </summary>
        public string ModifyFeature(string mapname, string layer, long objectId, string newFeatureGeometry, string newFeatureAttributes)
        {
            var fl = findLayerByName(layer) as FeatureLayer;
            if (fl == null)
            {
                return makeErrorJson("Layer not found: " + layer, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            Task<bool> t = QueuedTask.Run(() =>
            {
                var geometry = ArcGIS.Core.Geometry.GeometryEngine.Instance.ImportFromJson(JsonImportFlags.JSONImportDefaults, newFeatureGeometry);
                Dictionary<string, JsonElement> newFeatureAttributesDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(newFeatureAttributes);
                return LayerUtils.FeatureLayerModifyFeature(fl, objectId, geometry, newFeatureAttributesDict);
            });
            return TaskToJSONString(t, System.Reflection.MethodInfo.GetCurrentMethod());

        }

        /// <summary>
        /// Only the layer and object ID are needed, and the deletion runs on the queued thread.
        /// </summary>
        public string DeleteFeature(string mapname, string layer, long objectId)
        {
            var fl = findLayerByName(layer) as FeatureLayer;
            if (fl == null)
            {
                return makeErrorJson("Layer not found: " + layer, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            Task<bool> t = QueuedTask.Run(() =>
            {
                return LayerUtils.DeleteFeature(fl, objectId);
            });
            return TaskToJSONString(t, System.Reflection.MethodInfo.GetCurrentMethod());

        }

        public string SeismicInfo(string mapname, string layer, string objectIds)
        {
            var fl = findLayerByName(layer) as FeatureLayer;
            if (fl == null)
            {
                return makeErrorJson("Layer not found: " + layer, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            var task = QueuedTask.Run(() =>
            {
                // objectIds is parsed inside the queued task, so any failure while parsing it
                // arises within the task.
                var oidList = WebApiUtils.OidsFromString(objectIds);
                return LayerUtils.SeismicInfoFromFeatureLayer(fl, oidList);

            });
            return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
        }

        public string SeismicNavigation(string mapname, string layer, string objectIds,string sref)
        {
            var fl = findLayerByName(layer) as FeatureLayer;
            if (fl == null)
            {
                return makeErrorJson("Layer not found: " + layer, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            var task = QueuedTask.Run(() =>
            {
                var oidList = WebApiUtils.OidsFromString(objectIds);
                // sref is spatial-reference JSON, built inside the task and passed with the OID
                // list to SeismicNavigation.
                var spatialReference = SpatialReferenceBuilder.FromJson(sref);
                return LayerUtils.SeismicNavigation(fl, oidList, spatialReference);

            });
            return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
        }

        public string GetSeismicLineData(string mapname, string layer, string url, string type
                , int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
        {

            // The OpenVDS branch is checked before any layer lookup, so it reads from url even
            // when layer names no feature layer; the match is case-sensitive.
            if (type == "OpenVDS")
            {
                var task = BackgroundTask.Run(() =>
                {
                    return SeismicLineData.ReadRasterDataFromUrlVDS(url, width, height, traceMin, traceMax, sampleMin, sampleMax);
                }, BackgroundProgressor.None);
                return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
            }

            var fl = findLayerByName(layer) as FeatureLayer;
            if (fl == null)
            {
                return makeErrorJson("Layer not found: " + layer, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            // Other types read the raster dataset through the layer's feature class, which is
            // fetched on the queued thread.
            var task2 = QueuedTask.Run(() =>
            {
                return SeismicLineData.ReadRasterDataFromUrlRasterDataset(fl.GetFeatureClass(), url, width, height, traceMin, traceMax, sampleMin, sampleMax);
            });
            return TaskToJSONString(task2, System.Reflection.MethodInfo.GetCurrentMethod());
        }

        public string GetSeismicVerticalOffsets(string mapname, string layer, string url, string type)
        {
            var fl = findLayerByName(layer) as FeatureLayer;
            if (fl == null)
            {
                return makeErrorJson("Layer not found: " + layer, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            // There is no try/catch here, unlike the shotpoint and ensemble reads, so a failure in
            // getVerticalOffsets reaches the caller through the task.
            var task = QueuedTask.Run(() =>
            {
                return SeismicLineData.getVerticalOffsets(fl.GetFeatureClass(), url, type);
            });
            return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
        }


        public string GetSeismicShotpoints(string mapname, string layer, string url, string type)
        {
            var fl = findLayerByName(layer) as FeatureLayer;
            if (fl == null)
            {
                return makeErrorJson("Layer not found: " + layer, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            var task = QueuedTask.Run(() =>
            {
                // A read failure is logged at Information level and turned into an empty array, so
                // the caller gets an empty list instead of an error.
                try {
                    return SeismicLineData.getSeismicShotpoints(fl.GetFeatureClass(), url, type);
                }
                catch (Exception e) {
                    GetLogger().LogInformation("Unable to read Shotpoints: " + e.Message);
                    return new int[] { };
                }
            });
            return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
        }


        public string GetSeismicEnsembleNumbers(string mapname, string layer, string url, string type)
        {
            var fl = findLayerByName(layer) as FeatureLayer;
            if (fl == null)
            {
                return makeErrorJson("Layer not found: " + layer, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            var task = QueuedTask.Run(() =>
            {
                // Uses the same fallback as GetSeismicShotpoints: a failure yields an empty array
                // after an Information log entry.
                try
                {
                    return SeismicLineData.getEnsembleNumbers(fl.GetFeatureClass(), url, type);
                }
                catch (Exception e)
                {
                    GetLogger().LogInformation("Unable to read ensemble numbers: " + e.Message);
                    return new int[] { };
                }
            });
            return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
        }

        public string GetSeismicVolumeData(string mapname, string layer, string dataUrl, int lod, int I0, int J0, int K0, int NI, int NJ, int NK)
        {
            // No layer is looked up; the volume is opened from dataUrl alone, exactly as in
            // FeatureClassBridge.GetSeismicVolumeData.
            var task = BackgroundTask.Run(() =>
            {
                VolumeReader.VolumeReader volumeReader = VolumeReaderFactory.CreateVolumeReaderFromURL(dataUrl);
                // For example, NI=0, NJ=0, NK=500 reads a single 1x1x500 trace; negative values
                // pass through unchanged.
                NI = NI == 0 ? 1 : NI;   // If NI is 0, set it to 1
                NJ = NJ == 0 ? 1 : NJ;   // If NJ is 0, set it to 1
                NK = NK == 0 ? 1 : NK;   // If NK is 0, set it to 1
                long[] origin = new long[] { I0, J0, K0 };
                long[] shape = new long[] { NI, NJ, NK };
                return volumeReader.ReadRawRasterData(origin, shape,lod);
            }, BackgroundProgressor.None);
            return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// Works for any layer type, and the symbology JSON text is parsed into a dictionary so the
        /// task yields a structured object rather than a string.
        /// </summary>
        public string GetLayerSymbology(string mapname, string layer)
        {
            var l = findLayerByName(layer);
            if (l == null)
            {
                return makeErrorJson("Layer not found: " + layer, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            var task = QueuedTask.Run(() =>
            {
                string symbologyJson = LayerUtils.getLayerSymbology(l);
                // The text must be a JSON object at top level; an array, string or number makes
                // Deserialize throw inside the task.
                Dictionary<string, JsonElement> symbologyDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(symbologyJson);
                return symbologyDict;
                    });
            return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// Both layers are checked before any work is queued, with layerA first; the object IDs
        /// arrive as strings and the spatial reference as JSON.
        /// </summary>
        public string GetFeaturesIntersection(string mapname, string layerA, string objectIdA, string layerB, string objectIdB ,string spatialReference)
        {
            var flA = findLayerByName(layerA) as FeatureLayer;
            if (flA == null)
            {
                return makeErrorJson("Layer not found: " + layerA, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            var flB = findLayerByName(layerB) as FeatureLayer;
            if (flB == null)
            {
                return makeErrorJson("Layer not found: " + layerB, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            var task = QueuedTask.Run(() =>
            {
                // long.Parse runs inside the task, so non-numeric or out-of-range IDs raise
                // FormatException or OverflowException there rather than before queuing.
                long oidA = long.Parse(objectIdA);
                long oidB = long.Parse(objectIdB);
                SpatialReference sref = SpatialReferenceBuilder.FromJson(spatialReference);
                return LayerUtils.GetFeaturesIntersection(flA,oidA,flB,oidB,sref);
            });
            return TaskToJSONString(task, System.Reflection.MethodInfo.GetCurrentMethod());
        }
    }
}
