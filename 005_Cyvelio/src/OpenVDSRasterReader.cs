using ArcGIS.Core.Data;
using Cyvelio.OpenVds;
using System;
using System.Linq;
using ArcGIS.Core.Geometry;
using System.IO;

namespace Cyvelio
{
    /// <summary>
    /// This class is used to read raster data from an OpenVDS file.
    /// A raw raster is a raster band formatted as base64, valid for ArcGIS rasters.
    /// </summary>
    public class OpenVDSRasterReader : RasterReader, IDisposable
    {
        private OpenVDSReader _reader;

        /// <summary>
        /// Checks if a given URL corresponds to an OpenVDS file.
        /// </summary>
        /// <param name="url">The URL to check.</param>
        /// <returns>True if the URL is valid for an OpenVDS file, false otherwise.</returns>
        public static bool IsVdsUrl(string url)
        {
            // Any exception from opening, including a malformed URL or missing file, counts as
            // "not a VDS". Opening a reader just to test it costs a full open and close.
            try
            {
                // The using block closes the probe reader at once, so no handle stays open after
                // the check.
                using (OpenVDSReader reader = new OpenVDSReader(url, "")) {
                    return reader != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenVDSRasterReader"/> class.
        /// Opens the OpenVDS file.
        /// </summary>
        /// <param name="url">Path to the VDS file or URL
        /// <example>"http", "https://data.example/api/v0/s3/bucket/survey.vds/?storage_account=account"</example>
        /// <example>"local path", "c:\data\survey.vds"</example>
        /// </param>
        public OpenVDSRasterReader(string url,string connectionString="")
        {
            // The connection string defaults to empty, which is what local paths and the probe in
            // IsVdsUrl pass.
            _reader = new OpenVDSReader(url,connectionString);
        }

        /// <summary>
        /// Determines whether the VDS file contains vertical offsets.
        /// </summary>
        /// <returns>True if vertical offsets are present, false otherwise.</returns>
        public bool hasVerticalOffsets()
        {
            return _reader.HasVerticalOffsets();
        }

        /// <summary>
        /// Gets the vertical offsets (times of sampling) from the VDS file.
        /// </summary>
        /// <returns>An array of double values representing the vertical offsets.</returns>
        public double[] getVerticalOffsets()
        {
            return _reader.GetVerticalOffsets();
        }

        /// <summary>
        /// Determines whether the VDS file contains ensemble numbers.
        /// </summary>
        /// <returns>True if ensemble numbers are present, false otherwise.</returns>
        public bool hasEnsembleNumbers()
        {
            return _reader.HasEnsembleNumbers();
        }

        /// <summary>
        /// Gets the ensemble numbers (line numbers) from the VDS file.
        /// </summary>
        /// <returns>An array of int values representing the ensemble numbers.</returns>
        public int[] getEnsembleNumbers()
        {
            return _reader.GetEnsembleNumbers();
        }

        /// <summary>
        /// Determines whether the VDS file contains source point numbers.
        /// </summary>
        /// <returns>True if source point numbers are present, false otherwise.</returns>
        public bool hasSourcePointNumbers()
        {
            return _reader.HasSourcePointNumbers();
        }

        /// <summary>
        /// Gets the source point numbers (shotpoints) from the VDS file.
        /// </summary>
        /// <returns>An array of int values representing the source point numbers.</returns>
        public int[] getSourcePointNumbers()
        {
            return _reader.GetSourcePointNumbers();
        }

        /// <summary>
        /// Disposes the resources used by the OpenVDSRasterReader.
        /// </summary>
        public void Dispose()
        {
            // Close is called on every Dispose. A reader held by SeismicRasterCache is shared, so
            // disposing it here affects every later caller with the same key.
            _reader.Close();
        }

        /// <summary>
        /// Gets the size of the seismic file.
        /// </summary>
        /// <returns>
        /// A tuple containing the width and height of the seismic file.
        /// </returns>
        public (long, long) size()
        {
            // Only the first two dimensions are used. Index 0 is the trace axis and index 1 is the
            // sample axis, matching the begin and shape arrays passed to Read.
            long[] shape = _reader.Size;
            return (shape[0], shape[1]);
        }

        /// <summary>
        /// Reads a rectangular region of raw seismic data.
        /// </summary>
        /// <param name="traceMin">First inline (trace) to read</param>
        /// <param name="traceMax">Last inline (trace) to read (inclusive)</param>
        /// <param name="sampleMin">First sample to read (start time)</param>
        /// <param name="sampleMax">Last sample to read (end time, inclusive)</param>
        /// <returns>A 2D array of float values representing the seismic data in the given region.</returns>
        /// <exception cref="Exception">Thrown if the read operation fails.</exception>
        public float[,] readFloats(int traceMin, int traceMax, int sampleMin, int sampleMax)
        {
            // width and height are the dimensions of the output image
            int width = traceMax - traceMin + 1;
            // Both bounds are inclusive, hence the +1. For example, traces 10..19 give a width of
            // 10.
            int height = sampleMax - sampleMin + 1;
            // They are also the dimensions of the data we read.
            // As we read, r (row) is the index along width and c (column) is the index along height.
            long[] shape = {width, height, 0};
            // The start of our read is sometimes also called x,y.
            var x = (long)traceMin;
            // Unlike read(), this method takes the bounds as zero-based and does no 1-based
            // adjustment.
            var y = (long)sampleMin;
            // We put the start of our read in this array.
            // This description assumes row-major order (C# style).
            long[] beginPosition = {x, y, 0};
            // Do the read.
            float[]? data = _reader.Read(beginPosition, shape, 0);
            // A null buffer is turned into an exception here, while read() reports the same
            // failure through dataFound=false.
            if (data == null)
            {
                throw new Exception("Failed to read data.");
            }
            // Assemble the data into a 2D array, and suffer minor performance penalty to transpose them.
            float[,] slice = new float[width, height];
            // The flat buffer holds one trace of height samples after another, so element (r, c)
            // sits at c + r*height. For example, with height 4, trace 2 sample 1 is index 9.
            for (int r = 0; r < shape[0]; r++)
            {
                for (int c = 0; c < shape[1]; c++)
                {
                    // row-major order (C# style).
                    var index = c + r * shape[1];
                    var value = data[index];
                    slice[r, c] = value;
                }
            }
            return slice;
        }

        /// <summary>
        /// This is typically used by OpenVDSDataService.readRawRasterData()
        /// It reads the data from VDS and and resample it to width and height.
        /// </summary>
        /// <param name="width">An upper bound for the width of the output image</param>
        /// <param name="height">An upper bound for the height of the output image</param>
        /// <param name="traceMin">The 1-based inclusive start column in the underlying seismic image</param>
        /// <param name="traceMax">The 1-based inclusive end column of the underlying seismic image</param>
        /// <param name="sampleMin">The 1-based inclusive start row of the underlying seismic image</param>
        /// <param name="sampleMax">The 1-based inclusive end row of the underlying seismic image</param>
        /// <returns>A <see cref="RawRasterData"/> object containing the raster data and metadata.</returns>
        public RawRasterData read(int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
        {
            // Every failure, including an out-of-range read, is reported as dataFound=false with
            // the exception message rather than being thrown to the caller.
            try
            {
                // computed width and height. These are smaller than or equal to width and height.
                long[] beginPosition = { 0, 0, 0 };
                // The read always asks for exactly width x height cells from the LOD level, so the
                // output is never smaller than requested.
                long[] shape = { width, height, 0 };
                // The lod scale is a power of 2.
                int lodScale = Math.Max(0, (int)Math.Round(Math.Log2((traceMax + 1 - traceMin) / (double)width)));
                // lodLevel is the decimation factor 2^lodScale, used to convert full-resolution
                // positions into LOD cell indices.
                int lodLevel = (int)Math.Pow(2, lodScale);
                // we now have a valid lod level, and we can read the data.
                beginPosition[0] = (traceMin - 1) / lodLevel;
                // sampleMin is shifted to zero-based like traceMin before the division.
                beginPosition[1] = (sampleMin - 1) / lodLevel;

                // do the actual read.
                float[]? data = _reader.Read(beginPosition, shape, lodScale);
                if (data == null)
                {
                    var what = "Volume Reader read failed";
                    return new RawRasterData() 
                        { 
                            dataFound=false, what =what }; 
                }

                // now do the resampling, OpenVDS is too a fine grain one.
                // (xEnd,yEnd) are the final rows and colums as read from OpenVDS.
                long xEnd = traceMin + shape[0] * lodLevel-1;
                long yEnd = sampleMin + shape[1] * lodLevel-1;
                // transpose the data since OpenVDS delivers it as column-major order.
                float[] transposedData = new float[data.Length];
                // This turns the trace-major buffer into sample-major order: element (r, c) moves
                // from c + r*height to r + c*width. That is the layout the base64 raster is
                // expected in.
                for (int r = 0; r < shape[0]; r++)
                {
                    for (int c = 0; c < shape[1]; c++)
                    {
                        // Note - indexes are swapped - we want column-major order.
                        var index = (c + r * shape[1]);
                        var value = data[index];
                        var index2 = r + c * shape[0];
                        transposedData[index2] = value;
                    }
                }

                // Subsample if the lod low resolution is different from the full one.
                float[] finalData;
                // No resampling is needed only when both axes of the LOD read end exactly on the
                // requested maxima.
                if ( traceMax == xEnd && sampleMax == yEnd)
                {
                    // no transformation needed, just use it directly.
                    finalData = transposedData;
                }
                else
                {
                    // now do the resampling using the original transposed data.
                    // shape is the dimensions of the final transposed data buffer
                    finalData = new float[shape[0] * shape[1]];
                    // Note that the xStep is based on the width requested, not the (wideRectange) aspect ratio .
                    double xStep = ((double)traceMax + 1 - traceMin) / width;
                    double yStep = ((double)sampleMax + 1 - sampleMin) / height;
                    // We also need to compensate for the aspect ratio of the LOD image which we will use for the resampling.
                    double xFullSteps = ((double)xEnd + 1 - traceMin) / width;
                    double yFullSteps = ((double)yEnd + 1 - sampleMin) / height;
                    // for each pixel in the resampled image...
                    for (long r=0; r < shape[0]; r++)
                    {
                        for (long c=0; c < shape[1]; c++)
                        {
                            // the range we're subsampling from in the volume is 
                            // x ∈ [xStart, xEnd], y ∈ [yStart, yEnd]
                            // The full-res position of the image pixel we're currently making is r,c
                            // This is the fractional position for that full-res pixel.
                            double rFull = traceMin + r * xStep;
                            double cFull = sampleMin + c * yStep;
                            // the normalized position within the downloaded LOD image for that pixel
                            double rNormalized = (rFull-traceMin) / xFullSteps;
                            double cNormalized = (cFull-sampleMin) / yFullSteps;
                            // The source position in the downloaded LOD image is
                            var sourceIndexR = Math.Min((long)rNormalized, shape[0] - 1);
                            var sourceIndexC = Math.Min((long)cNormalized, shape[1] - 1);
                            // note the column-major order, as HxWxD. (could also use GetByteStrideDim0() etc)
                            var sourceIndex = sourceIndexC * shape[0] + sourceIndexR;
                            var v = transposedData[sourceIndex];
                            long destinationIndex = c * shape[0] + r;
                            finalData[destinationIndex] = v;
                        }
                    }
                }
                // and finally base64 encode. We cannot use OpenVDSReader data buffer for this. It has cached a buffer with unpredictable size.
                // first, we need to efficiently convert our float data back into bytes
                byte[] byteValues = new byte[finalData.Length * 4];
                Buffer.BlockCopy(finalData, 0, byteValues, 0, byteValues.Length);

                // base64 encode.
                string base64 = Convert.ToBase64String(byteValues);
                // The reported no-data value is 999999, which differs from the float.MaxValue
                // default used for float rasters in ExportSeismicRaster.
                return new RawRasterData() 
                    { 
                        data =base64, 
                        dataFound=true,
                        // This is the type expected for a Float in ArcGIS Pro, see AddRasterRequestBuilder
                        pixeltype= RawRasterDataPixelType.Float,
                        numberOfBands=1,
                        width = width,
                        height = height,
                        noDataValue = 999999
                    };
            }
            catch (Exception ex)
            {
                return new RawRasterData() 
                    { 
                        dataFound=false, 
                        what= "Volume Reader read failed: "+ex.Message }; 
            }
        }
    }
}
