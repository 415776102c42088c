/*
 * Returns the properties of a named group layer to the browser pane. Info looks up the layer by
 * name. If no group layer matches, it returns error JSON from makeErrorJson. Otherwise it passes
 * the task from LayerUtils.GroupLayerGetInfo to TaskToJSONString.
 */
using Cyvelio.GroundModel.Core_forPro3_7;
using ESRI.ArcGIS.Bridge;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Mapping;

namespace Cyvelio
{
    /// <summary>
    /// GroupLayer Bridge
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class GroupLayerBridge : ProBridgeBase
    {
        public GroupLayerBridge(ChromePaneView browser, Action<string, object> requestResultcallback, ILogger logger) : base(browser, requestResultcallback, logger)
        {
        }

        /// <summary>
        /// Returns an object containing properites from a GroupLayer
        /// </summary>
        public string Info(string mapname, string layer)
        {
            // mapname is not used. A layer with this name that is not a GroupLayer fails the `as`
            // cast and is reported as not found.
            var layerToUse = findLayerByName(layer) as GroupLayer;

            if (layerToUse is null)
            {
                return makeErrorJson($"Layer not found: {layer}", this.GetType().Name, MethodBase.GetCurrentMethod().Name);
            }

            var task = LayerUtils.GroupLayerGetInfo(layerToUse);
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }

    }
}
