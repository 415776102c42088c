using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Core.Geometry;
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyvelio
{
    public class SeismicLineData
    {
        /// <summary>
        /// Read a seismic line data from a URL (urn:name: or file).
        /// A unique name is resolved against the datastore path from GetPath().
        /// </summary>
        /// <param name="seismic_data_url"></param>
        /// <param name="datastore"></param>
        /// <returns></returns>
        public static RasterConnection? ReadRasterDatasetFromURL(string seismic_data_url,Datastore datastore)
        {
            // This parses the URL before any branching, so a string that is not a valid URI throws
            // here even on the urn:name path.
            Uri rasterUri = new System.Uri(seismic_data_url);

            if (seismic_data_url.StartsWith("urn:name"))
            {
                // Only the prefix is stripped. The remaining name is resolved relative to the
                // datastore's own path.
                string uniqueRasterDatasetName = seismic_data_url.Replace("urn:name:","");

                var path = datastore.GetPath().ToString();
                var rasterConnection = new RasterConnection(path, uniqueRasterDatasetName);

                return rasterConnection;
            }
            else if (rasterUri.IsFile)
            {
                string filePath = rasterUri.LocalPath;
                // unescape the url
                filePath = System.Net.WebUtility.UrlDecode(filePath);
                // get the directory and filename from the URL, keeping in mind it is a file URL.
                var directory = System.Net.WebUtility.UrlDecode(Path.GetDirectoryName(filePath));
                string name = Path.GetFileName(filePath);
                var rasterConnection = new RasterConnection(directory, name);

                return rasterConnection;
            }

            // Any other scheme, such as http, is not supported for raster datasets and yields
            // null.
            return null;
        }
        /// <summary>
        /// Exports raw seismic data from the specified raster dataset as a base64-encoded string,
        /// along with metadata such as the number of bands and pixel type.
        /// </summary>
        /// <param name="rasterdataset">The dataset to read</param>
        /// <param name="width">An upper bound for the width of the output image</param>
        /// <param name="height">An upper bound for the height of the output image</param>
        /// <param name="traceMin">The 1-based inclusive start column in the underlying seismic image</param>
        /// <param name="traceMax">The 1-based inclusive end column of the underlying seismic image</param>
        /// <param name="sampleMin">The 1-based inclusive start row of the underlying seismic image</param>
        /// <param name="sampleMax">The 1-based inclusive end row of the underlying seismic image</param>
        /// <returns>A <see cref="RawRasterData"/> object containing the raster data and metadata.</returns>
        /// 
        public static RawRasterData ExportSeismicRaster(BasicRasterDataset rasterdataset, int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
        {
            Raster raster = rasterdataset.CreateDefaultRaster();

            var rasterWidth = raster.GetWidth();
            var rasterHeight = raster.GetHeight();
            Envelope rasterExtent = raster.GetExtent();

            // Compute the requested extent.
            double xmin = rasterExtent.XMin + ((traceMin - 1.0) / rasterWidth) * rasterExtent.Width;
            double xmax = rasterExtent.XMin + ((traceMax - 0.0) / rasterWidth) * rasterExtent.Width;
            double ymin = rasterExtent.YMax - ((sampleMax - 0.0) / rasterHeight) * rasterExtent.Height;
            double ymax = rasterExtent.YMax - ((sampleMin - 1.0) / rasterHeight) * rasterExtent.Height;

            // Rounding snaps the extent to whole map units. This aligns with pixel edges only when
            // one pixel spans one unit.
            xmin = Math.Round(xmin);
            xmax = Math.Round(xmax);
            ymin = Math.Round(ymin);
            ymax = Math.Round(ymax);

            
            var envelopeBuilder = new EnvelopeBuilderEx(rasterExtent);
            envelopeBuilder.SetXYCoords(new Coordinate2D(xmin, ymin), new Coordinate2D(xmax, ymax));
            // Setting the extent, then the width and height, makes the raster resample the chosen
            // window into exactly width x height pixels.
            raster.SetExtent(envelopeBuilder.ToGeometry());

            raster.GetBand(0);

            raster.SetWidth(width);
            raster.SetHeight(height);
            PixelBlock pb = raster.CreatePixelBlock(width, height);

            RasterPixelType pixelType = raster.GetPixelType();

            // Copy the no data value to the output raster:
            float noDataValue = float.MaxValue;
            string pixeltype = "Float";
            int bytesPerValue = 4;
            if (RasterPixelType.SHORT == pixelType)
            {
                noDataValue = -32768;
                pixeltype = "Short";
                bytesPerValue = 2;
            }
            if (RasterPixelType.CHAR == pixelType)
            {
                noDataValue = -128;
                pixeltype = "Byte";
                bytesPerValue = 1;
            }
            raster.SetNoDataValue(noDataValue);

            // Read (trace,time) data, the raster is in column,row order.
            raster.Read(0, 0, pb);

            var arrayd = pb.GetPixelData(0, false);
            // The copy length assumes the pixel array's element size matches bytesPerValue. A
            // mismatch would copy too few or too many bytes.
            var byteArrayA = new byte[width * height * bytesPerValue];
            Buffer.BlockCopy(arrayd, 0, byteArrayA, 0, byteArrayA.Length);

            //transpose it,  this starts at the bottom row for some reason - we need to undo that.
            var transposed = new byte[width * height * bytesPerValue];
            // Each pixel is copied byte by byte from row-major order (r*width + c) into
            // column-major order (c*height + r), so every trace becomes contiguous in the output.
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c < width; c++)
                {
                    // bottom left pixel, column-major order.
                    int destination = c * height + r;
                    int source = r * width + c;
                    // for values per pixel
                    for (int k = 0; k < bytesPerValue; k++)
                    {
                        var b = byteArrayA[destination * bytesPerValue + k];
                        transposed[source * bytesPerValue + k] = b;
                    }
                }
            }

            string base64 = Convert.ToBase64String(transposed);
            return new RawRasterData()
            {
                data = base64,
                dataFound = true,
                pixeltype = pixeltype,
                noDataValue = noDataValue,
                numberOfBands = 1,
                width = width,
                height = height,
            };
        }

        private static RasterReader? getRasterReaderRasterDataset(FeatureClass fc, string url, out string errorMessage) {
            errorMessage = "";
            // get a unique key for this raster dataset
            string key = fc.GetPath()?.ToString() + url;
            string errorInfo = "";
            // The reader factory.
            Func<RasterDatasetRasterReader?> readerFactory = () =>
            {
                try
                {
                    var datastore = fc.GetDatastore();
                    // construct it.
                    return new RasterDatasetRasterReader(url, datastore);
                }
                catch (Exception ex)
                {
                    errorInfo = ex.Message;
                    return null;
                }
            };
            // On a cache hit the factory is not called and errorMessage stays empty.
            RasterReader? result = SeismicRasterCache.getReader(key, readerFactory);
            errorMessage = errorInfo;
            return result;
        }
        public static RasterReader? getRasterReaderVDS(string url, out string errorMessage)
        {
            errorMessage = "";
            // get a unique key for this raster dataset
            string key = "VDS"+url;
            string errorInfo = "";
            // The reader factory.
            Func<OpenVDSRasterReader?> readerFactory = () =>
            {
                // The Uri is built outside the try block, so an invalid URL throws out of the
                // factory instead of becoming an error message.
                Uri myUri = new Uri(url);
                string path = myUri.LocalPath;
                try
                {
                    // File URIs are passed to OpenVDS as plain local paths. Any other URI is
                    // passed as given, with an empty connection string.
                    if (myUri.IsFile)
                    {
                        // construct it.
                        return new OpenVDSRasterReader(path);
                    }
                    // construct it.
                    return new OpenVDSRasterReader(url);
                }
                catch (Exception ex)
                {
                    errorInfo = ex.Message;
                    return null;
                }
            };
            RasterReader?  result = SeismicRasterCache.getReader(key, readerFactory);
            errorMessage = errorInfo;
            return result;
        }

        public static RawRasterData ReadRasterDataFromUrlVDS(string url, int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
        {
            string error ="";
            RasterReader reader = getRasterReaderVDS(url, out error);
            if (reader == null) {
                return new RawRasterData() { dataFound = false, what = "Failed to open seismic reader."+error };
            }
            return reader.read(width, height, traceMin, traceMax, sampleMin, sampleMax);
        }

        public static RawRasterData ReadRasterDataFromUrlRasterDataset(FeatureClass fc, string url, int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
        {
            string error = "";
            RasterReader reader = getRasterReaderRasterDataset(fc, url, out error);
            if (reader == null)
            {
                return new RawRasterData() { dataFound = false, what = "Failed to open seismic reader." + error };
            }
            return reader.read(width, height, traceMin, traceMax, sampleMin, sampleMax);
        }

        /// <summary>
        /// The fc parameter is not used. Only the "OpenVDS" type reads anything, and every other
        /// type returns an empty array.
        /// </summary>
        public static double[] getVerticalOffsets(FeatureClass fc, string url, string type) {
            if (type != "OpenVDS") return new double[0];

            string error = "";
            var reader = getRasterReaderVDS(url,out error);
            OpenVDSRasterReader? vdsReader = reader as OpenVDSRasterReader;
            if (vdsReader == null) {
                // A reader that cannot be opened throws, while a file without this metadata
                // returns an empty array.
                throw new Exception("Failed to open VDS file. "+error);
            }
            if (!vdsReader.hasVerticalOffsets())
            {
                return new double[0];
            }
            return vdsReader.getVerticalOffsets();
        }

        public static int[] getSeismicShotpoints(FeatureClass fc, string url, string type)
        {
            // The shotpoints are the VDS source point numbers. Non-OpenVDS types return empty.
            if (type != "OpenVDS") return new int[0];

            string error = "";
            var reader = getRasterReaderVDS(url, out error);
            OpenVDSRasterReader? vdsReader = reader as OpenVDSRasterReader;
            if (vdsReader == null)
            {
                throw new Exception("Failed to open VDS file. " + error);
            }
            if (!vdsReader.hasSourcePointNumbers())
            {
                return new int[0];
            }
            return vdsReader.getSourcePointNumbers();
        }

        public static int[] getEnsembleNumbers(FeatureClass fc, string url, string type)
        {
            // The ensemble numbers are read only from VDS files. Other types return empty.
            if (type != "OpenVDS") return new int[0];

            string error = "";
            var reader = getRasterReaderVDS(url, out error);
            OpenVDSRasterReader? vdsReader = reader as OpenVDSRasterReader;
            if (vdsReader == null)
            {
                throw new Exception("Failed to open VDS file. " + error);
            }
            if (!vdsReader.hasEnsembleNumbers())
            {
                return new int[0];
            }
            return vdsReader.getEnsembleNumbers();
        }
    }
}
