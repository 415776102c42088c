/*
 * Adapts an ArcGIS raster dataset to `RasterReader`: the constructor resolves the URL to a
 * connection through `SeismicLineData.ReadRasterDatasetFromURL`. `read` forwards the window to
 * `SeismicLineData.ExportSeismicRaster`, and `Dispose` releases the connection.
 */
namespace Cyvelio
{
	using ArcGIS.Core.Data;
	using ArcGIS.Core.Data.Raster;
	using System;

	public class RasterDatasetRasterReader : RasterReader, IDisposable
	{
		public RasterDatasetRasterReader(String url, Datastore datastore) {
			_rasterDatasetConnection = SeismicLineData.ReadRasterDatasetFromURL(url, datastore);
		}
		public RasterDataset rasterDataset { get { return _rasterDatasetConnection.rasterDataset; } }
		public void Dispose()
		{
			_rasterDatasetConnection.Dispose();
		}
		public RawRasterData read(int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
		{
			return SeismicLineData.ExportSeismicRaster(_rasterDatasetConnection.rasterDataset, width, height, traceMin, traceMax, sampleMin, sampleMax);
		}

		RasterConnection _rasterDatasetConnection;
	}
}
