using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using System;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyvelio
{
    /// <summary>
    /// This class is used to read raster data from a raw raster dataset.
    /// A raw raster is a raster band formatted as base64, valid for ArcGIS rasters.
    /// </summary>
    public class RasterDatasetRasterReader : RasterReader, IDisposable
    {
        private RasterConnection _rasterDatasetConnection;

        /// <summary>
        /// The URL must be a "urn:name:" unique name or a file URI. Any other scheme makes
        /// ReadRasterDatasetFromURL return null, and construction then fails.
        /// </summary>
        public RasterDatasetRasterReader(string url,Datastore datastore) {
            _rasterDatasetConnection = SeismicLineData.ReadRasterDatasetFromURL(url,datastore);
            if (_rasterDatasetConnection == null) throw new Exception("Failed to open raster dataset");
        }

        /// <summary>
        /// This exposes the dataset of the open connection, which stays valid only until Dispose.
        /// </summary>
        public BasicRasterDataset rasterDataset { get => _rasterDatasetConnection.rasterDataset; }

        public void Dispose()
        {
            _rasterDatasetConnection.Dispose();
        }

        /// <summary>
        /// Delegates to <see cref="SeismicLineData.ExportSeismicRaster"/>.
        /// </summary>
        /// <param name="width">An upper bound for the width of the output image</param>
        /// <param name="height">An upper bound for the height of the output image</param>
        /// <param name="traceMin">The 1-based inclusive start column in the underlying seismic image</param>
        /// <param name="traceMax">The 1-based inclusive end column of the underlying seismic image</param>
        /// <param name="sampleMin">The 1-based inclusive start row of the underlying seismic image</param>
        /// <param name="sampleMax">The 1-based inclusive end row of the underlying seismic image</param>
        /// <returns></returns>
        public RawRasterData read(int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
        {
            // Reading is done by the shared static exporter, so raster-dataset and VDS results
            // share the RawRasterData shape but not the same no-data convention.
            return SeismicLineData.ExportSeismicRaster(_rasterDatasetConnection.rasterDataset, width, height, traceMin, traceMax, sampleMin, sampleMax);
        }
    }
}
