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
using System.IO;

namespace Cyvelio
{
    /// <summary>
    /// RasterDataset Bridge
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class RasterDatasetBridge : ProBridgeBase
    {
        /// <summary>
        /// Raster access by file path rather than by map layer; paths may be given as file URIs.
        /// </summary>
        public RasterDatasetBridge(ChromePaneView browser, Action<string, object> requestResultcallback, ILogger logger) : base(browser, requestResultcallback, logger)
        {
        }

        /// <summary>
        /// Returns RasterProperites for a file URL
        /// </summary>
        /// <param name="outSR">Optional spatial reference JSON, undefined or null if not used.</param>
        /// <param name="getStatistics">Retrieve and include statistics in the properties</param>
        public string Info(string path, string? outSR = null, bool getStatistics = false)
        {

            // The path must be an absolute path or URI; a relative path makes the Uri constructor
            // throw.
            var fp = new Uri(path).LocalPath;
            var task = RasterInfo.GetInfo(fp, outSR, getStatistics);
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }

        /// <summary>
        /// Returns RawRasterData for a file URL
        /// </summary>
        /// <param name="bandids">BandIds should be comma delimited string of integers; ex "0,1,2,3" An empty string "" indicates all bands.</param>
        public string Data(string path, int width, int height, string bandids, double xmin, double ymin, double xmax, double ymax, string? noDataValue = null, string? outSR = null)
        {

            var bandIds_list = WebApiUtils.OidsFromString(bandids);

            var hasNoData = false;
            double? noData = null;
            if (noDataValue != null) { noData = double.Parse(noDataValue, System.Globalization.CultureInfo.InvariantCulture); hasNoData = true; }

            var uri = new Uri(path);
            var localpath = uri.LocalPath;

            var task = QueuedTask.Run(() =>
            {
                // Same x-then-y bound ordering as the layer-based export: xmin, xmax, ymin, ymax.
                return RasterData.ExportFromPath(localpath, width, height, bandIds_list, xmin, xmax, ymin, ymax, hasNoData, noData, outSR);
            });
            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");

        }

        /// <summary>
        /// Returns an object containing an array of Samples from the raster
        /// </summary>
        public string Samples(string path, int bandId, string geometry, string geometryType)
        {
            var uri = new Uri(path);
            var localpath = uri.LocalPath;

            var task = QueuedTask.Run(() =>
            {
                // The dataset is split into folder and file name for the connection; the using
                // statement disposes the connection after sampling returns.
                using (var rConn = new RasterConnection(Path.GetDirectoryName(localpath), Path.GetFileName(localpath)))

                return RasterGetSamples.sampleGeometryFromRasterDataset(rConn.rasterDataset, bandId, geometry, geometryType);
            });

            return TaskToJSONString(task, MethodBase.GetCurrentMethod(), true, "");
        }
    }
}
