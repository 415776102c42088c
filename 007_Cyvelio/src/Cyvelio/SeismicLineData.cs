/*
 * Turns seismic raster requests into base64-encoded `RawRasterData`. The two public `ReadFrom…`
 * methods run on ArcGIS's `QueuedTask` and look up a reader in `SeismicRasterCache` by source plus
 * URL. On a miss they build a raster-dataset or OpenVDS reader by type, cache it, and call its
 * `read`. The raster-dataset reader relies on `ReadRasterDatasetFromURL` to open the data and
 * `ExportSeismicRaster` to cut, resample and transpose the pixels.
 */
namespace Cyvelio
{
	using ArcGIS.Core.Data;
	using ArcGIS.Core.Data.Raster;
	using ArcGIS.Core.Geometry;
	using ArcGIS.Core.Internal.Geometry;
	using ArcGIS.Desktop.Framework.Controls;
	using ArcGIS.Desktop.Framework.Threading.Tasks;
	using ArcGIS.Desktop.Mapping;
	using OpenVds;
	using System;
	using System.Net;
	using System.Threading.Tasks;

	public class SeismicLineData
	{
		/// <summary>
		/// A "urn:name:" URL names a raster inside the given datastore's path; a file URI splits
		/// into its directory as the geodatabase path and its file name as the raster. Anything
		/// else yields null. The `Uri` is constructed first, so a string that is not an absolute
		/// URI throws before either check.
		/// </summary>
		static public RasterConnection? ReadRasterDatasetFromURL(string seismic_data_url, Datastore datastore)
		{
			Uri uriResult = new Uri(seismic_data_url);

			// URN url
			if (seismic_data_url.StartsWith("urn:name"))
			{
				string raster_name = seismic_data_url.Replace("urn:name:", "");
				return new RasterConnection(datastore.GetPath().ToString()!, raster_name);
			}

			if (uriResult.IsFile)
			{
				// Example: a file URI ending in survey.gdb/line1 gives geodatabase path
				// …\survey.gdb and raster name line1, with percent-escapes decoded.
				string local_path = uriResult.LocalPath;
				local_path = WebUtility.UrlDecode(local_path);
				String pgdb_path = WebUtility.UrlDecode(System.IO.Path.GetDirectoryName(local_path)!);
				string raster_name = System.IO.Path.GetFileName(local_path);
				return new RasterConnection(pgdb_path, raster_name);

			}



			return null;
		}

		/// <summary>
		/// Maps a 1-based inclusive trace range and a sample range onto the raster's map extent,
		/// with traces along x and samples counted down from the top. It reads that extent as a
		/// width × height pixel block and returns the pixels transposed and base64-encoded.
		/// </summary>
		static public RawRasterData ExportSeismicRaster(ArcGIS.Core.Data.Raster.RasterDataset rasterdataset, int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
		{

			// Get the default raster.
			var raster = rasterdataset.CreateDefaultRaster();
			var rasterWidth = raster.GetWidth();
			var rasterHeight = raster.GetHeight();

			// Convert to map coordinates.
			var xMinMax = raster.GetExtent();
			// Example: a 1000-pixel-wide raster spanning x 0–1000 with traces 1–500 gives xMin 0
			// and xMax 500. A 2000-pixel-tall raster spanning y 0–2000 with samples 0–999 gives
			// yMin 1000 and yMax 2000.
			var xMin = xMinMax.XMin + (((double)traceMin - 1) / rasterWidth) * xMinMax.Width;
			var xMax = xMinMax.XMin + (((double)traceMax) / rasterWidth) * xMinMax.Width;
			var yMin = xMinMax.YMax - (((double)sampleMax + 1) / rasterHeight) * xMinMax.Height;
			var yMax = xMinMax.YMax - (((double)sampleMin) / rasterHeight) * xMinMax.Height;

			// Round up because of off by 1 at higher zoom levels.
			xMin = Math.Round(xMin);
			// `Math.Round` rounds to the nearest integer with ties going to even.
			xMax = Math.Round(xMax);
			yMin = Math.Round(yMin);
			yMax = Math.Round(yMax);

			// Build an extent.
			var eb = new ArcGIS.Core.Internal.Geometry.EnvelopeBuilder(xMinMax);
			// The builder starts from the full extent so the spatial reference is kept, then only
			// the corners are replaced.
			eb.SetXYCoords(new Coordinate2D(xMin, yMin), new Coordinate2D(xMax, yMax));

			// Set the extent.
			raster.SetExtent(eb.ToGeometry());
			var band = raster.GetBand(0);

			// Set width and height to sample in.
			raster.SetWidth(width);
			raster.SetHeight(height);

			// Create a pixel block.
			var block = raster.CreatePixelBlock(width, height);
			var pixelType = raster.GetPixelType();
			var noDataValue = Single.MaxValue;
			var pixelTypeString = "Float";
			int tSize = 4;
			// Only signed 16-bit and signed 8-bit rasters change the defaults; every other pixel
			// type is treated as 4-byte float with `Single.MaxValue` as no-data.
			switch (pixelType)
			{
				case RasterPixelType.S16:
					noDataValue = Int16.MinValue;
					pixelTypeString = "Short";
					tSize = 2;
					break;
				case RasterPixelType.S8:
					noDataValue = sbyte.MinValue;
					pixelTypeString = "Byte";
					tSize = 1;
					break;
			}

			// Set no data value.
			raster.SetNoDataValue(noDataValue);

			// Read the raster.
			raster.Read(0, 0, block);

			// Get the pixel data.
			var pData = block.GetPixelData(0, false);

			// Get the data as an array of bytes.
			byte[] dataIn = new byte[width * height * tSize];
			// Copies exactly width × height × bytes-per-pixel bytes out of the block's pixel
			// array.
			Buffer.BlockCopy(pData, 0, dataIn, 0, dataIn.Length);

			// Transpose/unflip the image.
			byte[] dataOut = new byte[width * height * tSize];
			// The source is height-fastest (j·height + i) and the output is width-fastest (i·width
			// + j), copied byte by byte per pixel. Example with width 3 and height 2: the pixel at
			// row 0, column 1 moves from 2 to 1.
			for (int i = 0; i < height; i++)
			{
				for (int j = 0; j < width; j++)
				{
					int oldLocY = j * height + i;
					int newLocY = (i * width) + j;
					for (int k = 0; k < tSize; k++)
					{
						byte val = dataIn[oldLocY * tSize + k];
						dataOut[newLocY * tSize + k] = val;
					}
				}
			}

			// Convert to base 64.
			String strDataConvert = Convert.ToBase64String(dataOut);

			// Fill structure.
			RawRasterData raster2 = new RawRasterData
			{
				data = strDataConvert,
				dataFound = true,
				pixeltype = pixelTypeString,
				noDataValue = noDataValue,
				numberOfBands = 1,
				width = width,
				height = height
			};

			// Return data.
			return raster2;
		}

		/// <summary>
		/// The cache key joins the geodatabase path and URL, so a reader is opened once per pair
		/// and reused on later calls. Types other than "Raster" and "OpenVDS" leave the reader null
		/// and return a failure result without caching.
		/// </summary>
		static public Task<RawRasterData> ReadFromUrlGdb(string gdb, string featureclass, string url, string type, int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
		{
			Task<RawRasterData> task = QueuedTask.Run<RawRasterData>(() =>
				{
					string key = gdb + url;
					// `TryGetValue` assigns this on both outcomes, null on a miss, which is what
					// lets the null check below catch unknown types.
					RasterReader reader;
					if (!SeismicRasterCache.TryGetValue(key, out reader))
					{
						if (type == "Raster")
						{
							Datastore datastore = DatabaseUtils.getDataStoreFromPath(gdb, DatabaseUtils.ConnectionType.RASTER);
							reader = new RasterDatasetRasterReader(url, datastore);
						}
						else if (type == "OpenVDS")
						{
							Uri uriResult = new Uri(url);
							// OpenVDS sources here are opened by the URI's local path.
							reader = new OpenVDSRasterReader(uriResult.LocalPath);
						}

						if (reader != null)
						{
							SeismicRasterCache.Add(key, reader);
						}
					}

					if (reader == null)
					{
						return new RawRasterData
						{
							dataFound = false,
							what = "Failed to open seismic reader."
						};

					}

					// Errors during the read itself come back inside the returned `RawRasterData`
					// from the reader.
					return reader.read(width, height, traceMin, traceMax, sampleMin, sampleMax);
				}

			);

			return task;
		}

		/// <summary>
		/// Same caching flow as `ReadFromUrlGdb`, but the key uses the layer's URI and the
		/// datastore comes from the layer's feature class. For OpenVDS, file URIs open by local
		/// path and any other URI opens by the full URL.
		/// </summary>
		static public Task<RawRasterData> ReadFromUrlLayer(FeatureLayer featureLayer, string url, string type, int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
		{
			Task<RawRasterData> task = ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run<RawRasterData>(() =>
				{
					string key = featureLayer.URI + url;
					RasterReader reader;
					if (!SeismicRasterCache.TryGetValue(key, out reader))
					{
						if (type == "Raster")
						{
							Datastore datastore = featureLayer.GetFeatureClass().GetDatastore();
							reader = new RasterDatasetRasterReader(url, datastore);
						}
						else if (type == "OpenVDS")
						{
							Uri uriResult = new Uri(url);
							string raster_path = uriResult.LocalPath;

							if (uriResult.IsFile)
							{
								reader = new OpenVDSRasterReader(raster_path);
							}
							else
							{
								reader = new OpenVDSRasterReader(url);
							}
						}

						if (reader != null)
						{
							SeismicRasterCache.Add(key, reader);
						}
					}

					if (reader == null)
					{
						return new RawRasterData
						{
							dataFound = false,
							what = "Failed to open seismic reader."
						};

					}

					return reader.read(width, height, traceMin, traceMax, sampleMin, sampleMax);
				}

			);

			return task;
		}
	}
	public class HistogramElement
	{
		private int bin;
		private float lower;
		private float upper;
		private int count;
	}
}
