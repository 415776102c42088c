/*
 * Serves seismic volume data as raster tiles. SeismicRasterCache keeps one RasterReader per key in
 * a static dictionary guarded by a reader-writer lock, creating each reader on first request
 * through a caller-supplied factory. OpenVDSRasterReader wraps an OpenVDSReader and offers
 * trace-by-sample windows in two forms. readFloats returns a full-resolution 2D array, and read
 * returns a fixed-size tile from a coarser level of detail, encoded as base64 float bytes.
 */
using OSGeo.GDAL;
using OSGeo.OSR;
using OSGeo.OGR;
using Cyvelio.OpenVds;

using ArcGIS.Core.Geometry;
using ArcGIS.Core.Data.Raster;
using System.Threading;
using System.Buffers;


namespace Cyvelio
{
    public class SeismicRasterCache
    {
        private static Dictionary<string, RasterReader>? cacheData;
        private static readonly ReaderWriterLockSlim lockSlim = new();
        /// <summary>
        /// Only the dictionary entry is removed, and a later getReader with the same key builds a
        /// new reader.
        /// </summary>
        public static void InvalidateReader(string key)
        {
            lockSlim.EnterWriteLock();
            try
            {
                cacheData?.Remove(key);
            }
            finally
            {
                lockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// The read lock lets concurrent hits proceed together. On a miss the write lock is taken
        /// and the key checked again, since another thread may have added it between the two locks.
        /// createReader runs under the write lock, so other callers wait for it.
        /// </summary>
        internal static RasterReader getReader(string key, Func<RasterReader> createReader)
        {
            RasterReader? v = null;
            lockSlim.EnterReadLock();
            try
            {
                if (cacheData == null)
                {
                    cacheData = new Dictionary<string, RasterReader>();
                }
                else if (cacheData.TryGetValue(key, out v))
                {
                    return v;
                }
            }
            finally
            {
                lockSlim.ExitReadLock();
            }
            lockSlim.EnterWriteLock();
            try
            {
                if (!cacheData.TryGetValue(key, out v))
                {
                    v = createReader();
                    cacheData.Add(key, v);
                }
            }
            finally
            {
                lockSlim.ExitWriteLock();
            }
            return v;

        }
    }
    public class OpenVDSRasterReader : RasterReader, IDisposable
    {
        private OpenVDSReader _reader;

        

        /// <summary>
        /// True when a reader can be opened on the URL with an empty connection string, false on
        /// any exception. The probe reader is disposed at once.
        /// </summary>
        public static bool IsVdsUrl(string url)
        {
            try
            {
                using (var r = new OpenVDSReader(url, ""))
                {
                    return r != null;
                }
            }
            catch
            {
                return false;
            }
        }


        public OpenVDSRasterReader(string url, string connectionString = "")
        {
            _reader = new OpenVDSReader(url, connectionString);
        }




        public double[] getVerticalOffsets()
        {
            return _reader.GetVerticalOffsets();
        }
        public int[] getEnsembleNumbers()
        {
            return _reader.GetEnsembleNumbers();
        }

        public int[] getSourcePointNumbers()
        {
            return _reader.GetSourcePointNumbers();
        }

        public void Dispose()
        {
            _reader.Close();
        }

        public (long xSize, long ySize) size()
        {
            var s = _reader.Size;
            return (s[0], s[1]);
        }

        /// <summary>
        /// Reads an inclusive window at full resolution: traces 10 to 19 with samples 0 to 99 give
        /// a 10 × 100 array. The reader's sample-fastest data (sample + trace × height) is copied
        /// into [trace, sample] order.
        /// </summary>
        public float[,] readFloats(int traceMin, int traceMax, int sampleMin, int sampleMax)
        {
            int w = traceMax - traceMin + 1;
            int h = sampleMax - sampleMin + 1;
            long[] sizes = { w, h , 0 };
            long[] position = { traceMin, sampleMin, 0 };
            var bufferFloats = _reader.Read(position, sizes, 0);
            if (bufferFloats == null)
            {
                throw new Exception("Failed to read data.");
            }
            var resultArray = new float[w, h];
            for (int xx = 0; xx < sizes[0]; xx++)
            {
                for (int yy = 0; yy < sizes[1]; yy++)
                {
                    long index = yy + xx * sizes[1];
                    float z = bufferFloats[index];
                    resultArray[xx, yy] = z;
                }
            }
            return resultArray;
        }


        /// <summary>
        /// The level of detail is the rounded log2 of traces per output column, and xySampling =
        /// 2^lod. Example: traces 1 to 1000 into 250 columns give 4 per column, so lod is 2 and
        /// xySampling is 4.
        /// </summary>
        public RawRasterData read(int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
        {
            try
            {
                long[] sizes = { width, height, 0 };
                int lod = (int)Math.Round(Math.Log2((double)(traceMax + 1 - traceMin) / width));
                int xySampling = (int)Math.Pow(2, lod);
                long[] position = { (traceMin-1) / xySampling, sampleMin / xySampling, 0 };


                var bufferFloats = _reader.Read(position, sizes, lod);
                if (bufferFloats == null)
                {
                    return new RawRasterData
                    {
                        dataFound = false,
                        what = "Volume Reader read failed"
                    };
                }

                // These are the last trace and sample the fetched block reaches. In the example, 1
                // + 250 × 4 − 1 = 1000 matches traceMax, so no resampling is needed.
                long maxTrace = traceMin + sizes[0] * xySampling - 1;
                long maxSample = sampleMin + sizes[1] * xySampling - 1;


                // Transposes to trace-fastest order, so each tile row is one sample and each
                // column is one trace.
                var retFloats = new float[bufferFloats.Length];
                for (int xx = 0; xx < sizes[0]; xx++)
                {
                    for (int yy = 0; yy < sizes[1]; yy++)
                    {
                        long index = yy + xx * sizes[1];
                        float z = bufferFloats[index];
                        long retIndex = xx + yy * sizes[0];
                        retFloats[retIndex] = z;
                    }
                }


                float[] floats;

                if (traceMax == maxTrace && sampleMax == maxSample)
                {
                    floats = retFloats; // resolution and size is min.
                }
                else
                {
                    floats = new float[sizes[0] * sizes[1]];
                    double increaseInMin = (double)(traceMax + 1 - traceMin) / width;
                    double increaseInSample = (double)(sampleMax + 1 - sampleMin)/height;
                    double scaleX = (double)(maxTrace + 1 - traceMin) / width;
                    double scaleY = (double)(maxSample + 1 - sampleMin) / height;
                    // y runs over traces and x over samples, with indexes truncated and clamped to
                    // the block. Example: traces 1 to 1000 into 300 columns give lod 2, maxTrace
                    // 1200 and scaleX 4, so column 150 reads block column 125.
                    for (long y = 0; y < sizes[0]; y++)
                    {
                        for (long x = 0; x < sizes[1]; x++)
                        {
                            double xx = traceMin + (y) * increaseInMin;
                            double yy = sampleMin + (x) * increaseInSample;
                            double xx2 = (xx - traceMin) / scaleX;
                            double yy2 = (yy - sampleMin) / scaleY;
                           
                            long sliceOffset = Math.Min((long)(xx2), sizes[0] - 1); // intentinally ignore the decimal part
                            long repliacateOffsetCount = Math.Min((long)(yy2), sizes[1] - 1);  // intentinally ignore the decimal part
                            
                            var offset2 = repliacateOffsetCount* sizes[0] + sliceOffset;

                            long setOffset = x * sizes[0] + y;
                            floats[setOffset] = retFloats[offset2];
                        }
                    }
                }

                // Four bytes per float in machine byte order, then base64.
                var bytes = new byte[floats.Length * 4];
                Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
                var base64 = Convert.ToBase64String(bytes);
                

                return new RawRasterData
                {
                    data = base64,
                    dataFound = true,
                    pixeltype = RawRasterDataPixelType.Float,
                    noDataValue = 999999,
                    numberOfBands = 1,
                    width = width,
                    height = height
                };
            }
            catch (Exception e)
            {
                // Any exception becomes a failed result carrying its message rather than
                // propagating.
                return new RawRasterData
                {
                    dataFound = false,
                    what = "Volume Reader read failed: " + e.Message
                };
            }
        }
    }
}
