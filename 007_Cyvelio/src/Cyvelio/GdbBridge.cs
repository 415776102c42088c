/*
 * Exposes geodatabase reads to a browser pane through a COM-visible bridge. Each public method
 * turns its string arguments into typed values, starts a GDBInfo task, and returns the string that
 * TaskToJSONString builds from that task and the calling method. ListFromLayer first resolves a
 * feature layer by name. FeatureClass parses optional object ids, a boolean flag and spatial
 * reference JSON before it queries. No state is kept beyond what the base class holds.
 */
using Cyvelio.GroundModel.Core_forPro3_7;
using ESRI.ArcGIS.Bridge;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System;
using System.Collections.Generic;
using System.Text.Json;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Framework.Utilities;
using ArcGIS.Desktop.Layouts;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using System.Net.Http;

namespace Cyvelio
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class GdbBridge : ProBridgeBase
    {
        public GdbBridge(ChromePaneView browser, Action<string, object> requestResultcallback, ILogger logger) : base(browser, requestResultcallback, logger) { }

        public string Items(string gdb)
        {
            var task = GDBInfo.GetItems(gdb);
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }

        public string ListFromLayer(string mapname, string layername) 
        {
            // The name is read once so that the entering and exiting trace lines name the same
            // method.
            var methodName = MethodBase.GetCurrentMethod().Name;
            GetLogger().LogTrace($"Entering {this.GetType().Name}.{methodName} : {layername}");

            // Only the layer name is used; mapname is ignored. A layer that exists but is not a
            // FeatureLayer also gives null through the `as` cast.
            var layer = findLayerByName(layername) as FeatureLayer;
            if (layer is null)
            {
                // A missing layer returns an empty string rather than an error object, and no
                // exiting trace line is written on this path.
                return string.Empty;
            }

            var task = GDBInfo.ListFeaturesClassesFromFeatureLayerGDB(layer);
            var rtnval = TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
            GetLogger().LogTrace($"Exiting {this.GetType().Name}.{methodName}");
            return rtnval;
        }


        public string FeatureClass(string gdb, string featureclass, string where, string outFields, string returnGeometry, string outSR, string objectIds)
        {
            // A null objectIds leaves the list null. An empty string is still handed to
            // OidsFromString.
            List<long>? objectIDsList = null;
            if (objectIds is not null)
            {
                objectIDsList = WebApiUtils.OidsFromString(objectIds);
            }
            bool returnGeom = false;
            if (!string.IsNullOrEmpty(returnGeometry))
            {
                // Convert.ToBoolean accepts "true" or "false" in any letter case and throws
                // FormatException on anything else, such as "1".
                returnGeom = System.Convert.ToBoolean(returnGeometry);
            }

            // handle FileGDB scenarios like c:\temp\cp.gdb urls as file:///C:/temp/cp.gdb
            var uri = new Uri(gdb);
            var localpath = uri.LocalPath;

            SpatialReference? spatialReference = null;
            if (!string.IsNullOrEmpty(outSR))
            {
                // A null or empty outSR leaves spatialReference null, so the query receives no
                // output spatial reference.
                spatialReference = SpatialReferenceBuilder.FromJson(outSR);                
            }
            var task = GDBInfo.Query(localpath, featureclass, @where, WebApiUtils.OutFieldsFromString(outFields), returnGeom, spatialReference, objectIDsList);
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");

        }
    }
}
