using Cyvelio.GroundModel.Core_forPro3_7;
using ESRI.ArcGIS.Bridge;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Core.Data.Raster;
using System.Runtime.CompilerServices;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Net.Http;
using ArcGIS.Core.Geometry;
using System.Text.Json;

namespace Cyvelio
{
    /// <summary>
    /// Raster Layer Bridge
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class RasterLayerBridge : ProBridgeBase
    {
        /// <summary>
        /// Construction is left to the base class.
        /// </summary>
        public RasterLayerBridge(ChromePaneView browser, Action<string, object> requestResultcallback, ILogger logger) : base(browser, requestResultcallback, logger)
        {
        }

        /// <summary>
        /// Returns RasterProperites for a RasterLayer in the map project.
        /// </summary>
        /// <param name="outSR">Optional spatial reference JSON, undefined or null if not used.</param>
        /// <param name="getStatistics">Retrieve and include statistics in the properties</param>
        public string Info(string mapname, string layername, string? outSR = null, bool getStatistics = false)
        {
            // The map name is ignored; the first layer matching the name is used, whatever its
            // type.
            var layer = findLayerByName(layername);
            if (layer is null)
            {
                return makeErrorJson($"Layer not found: {layername}", this.GetType().Name, MethodBase.GetCurrentMethod().Name);
            }
            var task = RasterInfo.GetInfo(layer, outSR, getStatistics);
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");

        }


        /// <summary>
        /// Returns an object contaiing Metadata from a RasterLayer in the GIS project.
        /// </summary>
        public string GetMetadata(string mapname, string layername)
        {
            var layer = findLayerByName(layername);
            if (layer is null)
            {
                return makeErrorJson($"Layer not found: {layername}", this.GetType().Name, MethodBase.GetCurrentMethod().Name);
            }
            var task = LayerUtils.GetMetadata(layer);
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }

        /// <summary>
        /// Returns RawRasterData for a RasterLayer
        /// </summary>
        /// <param name="bandids">BandIds should be comma delimited string of integers; ex "0,1,2,3" An empty string "" indicates all bands.</param>
        /// <param name="outSR">Optional spatial reference JSON, undefined or null if not used.</param>
        public string Data(string mapname, string layername, int width, int height, string bandids, double xmin, double ymin, double xmax, double ymax, string? noDataValue = null, string? outSR = null)
        {
            // Band ids go through the same comma-list parser used for object ids, giving a list of
            // longs such as "0,1,2" -> [0,1,2].
            var bandIds_list = WebApiUtils.OidsFromString(bandids);

            var hasNoData = false;
            double? noData = null;
            // Parsing uses the invariant culture, so "1.5" reads the same under every culture;
            // a null value leaves hasNoData false.
            if (noDataValue != null) { noData = double.Parse(noDataValue, System.Globalization.CultureInfo.InvariantCulture); hasNoData = true; }

            var layer = findLayerByName(layername);
            if (layer is null)
            {
                return makeErrorJson($"Layer not found: {layername}", this.GetType().Name, MethodBase.GetCurrentMethod().Name);
            }
            // Note the argument order differs from the method signature: x bounds come first
            // (xmin, xmax), then y bounds (ymin, ymax).
            var task = LayerUtils.ExportFromLayer(layer, width, height, bandIds_list, xmin, xmax, ymin, ymax, hasNoData, noData, outSR);
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");


        }

        /// <summary>
        /// Returns RawRasterData for a RasterLayer using col and rowMin values instead of bounding box.
        /// </summary>
        /// <param name="bandids">BandIds should be comma delimited string of integers; ex "0,1,2,3" An empty string "" indicates all bands.</param>
        /// <param name="outSR">Optional spatial reference JSON, undefined or null if not used.</param>
        public string DataColRow(string mapname, string layername, int lodLevel, int colMin, int rowMin, int width, int height, string bandids, string? noDataValue = null, string? outSR = null)
        {

            var bandIds_list = WebApiUtils.OidsFromString(bandids);

            var hasNoData = false;
            double? noData = null;
            if (noDataValue != null) { noData = double.Parse(noDataValue, System.Globalization.CultureInfo.InvariantCulture); hasNoData = true; }

            var layer = findLayerByName(layername);
            if (layer is null)
            {
                return makeErrorJson($"Layer not found: {layername}", this.GetType().Name, MethodBase.GetCurrentMethod().Name);
            }

            // Raster reads and GetRaster must run on the main CIM thread, so all raster access
            // sits inside QueuedTask.Run.
            var task = QueuedTask.Run(() =>
            {
                var raster = LayerUtils.ReadRasterDatasetFromLayer(layer);

                var bandcount = 0;
                // Only a BasicRasterLayer can report its band count; -1 is passed for any other
                // layer type.
                if (layer is BasicRasterLayer brl)
                { bandcount = brl.GetRaster().GetBandCount(); }
                else { bandcount = -1; }

                SpatialReference? spatialReference = null;
                // Only null skips the spatial reference; an empty string is still handed to the
                // JSON builder.
                if (outSR != null) { spatialReference = RasterUtils.BuildSpatialRefFromJSON(outSR); }
                return RasterUtils.TransformRasterColRow(raster, lodLevel, colMin, rowMin, width, height, bandIds_list, hasNoData, noData, spatialReference, bandcount);
            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");

        }

        /// <summary>
        /// Returns an object containing an array of Samples from the raster
        /// </summary>
        public string Samples(string mapname, string layername, int bandId, string geometry, string geometryType)
        {
            var layer = findLayerByName(layername);
            if (layer is null)
            {
                return makeErrorJson($"Layer not found: {layername}", this.GetType().Name, MethodBase.GetCurrentMethod().Name);
            }

            var task = QueuedTask.Run(() =>
            {
                // The raster dataset is read and sampled inside the same queued task so it stays
                // on the CIM thread.
                return RasterGetSamples.sampleGeometryFromRasterDataset(LayerUtils.ReadRasterDatasetFromLayer(layer), bandId, geometry, geometryType);
            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");

        }
    }
}
