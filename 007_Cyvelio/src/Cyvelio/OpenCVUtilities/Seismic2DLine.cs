using ArcGIS.Core.Geometry;
using Cyvelio.SeismicDataAccessor;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio.OpenCVUtilities
{
    /// <summary>
    /// Backend of Seismic2DFileView
    /// - Model that holds read lines from a 2D seismic file
    /// - Functions for accessing lines, headers
    /// </summary>
    public class Seismic2DLine:IDisposable, ISeismicData
    {
        private bool disposedValue;
        private ISeismicDataAccessor loader;        
        private List<long> tile_widths;

        // Cache of loaded tiles
        private Dictionary<int, Mat> tile_cache;

        // Cache of min max values for full line
        private double[] min_max_cached;

        // Cache of mean stddev for full line
        private double[] mean_stddev_cached;

        // used mainly in 3d mode
        private long number_of_traces_in_file;

        /// <summary>
        /// Ctor
        /// </summary>
        public Seismic2DLine(ISeismicDataAccessor loader_)
        {
            this.tile_cache = new Dictionary<int, Mat>();
            this.loader = loader_;
            this.number_of_traces_in_file = loader.GetTraceCount();
            long MAX_WIDTH = 8000;
            // tile_widths holds one width per tile, in trace order. GetTile sums these widths to
            // find where each tile starts.
            tile_widths = OpenCVUtils.SplitToSegmentsOfSize(number_of_traces_in_file, MAX_WIDTH);
        }

        public long NumberOfTracesInFile()
        {
            return number_of_traces_in_file;
        }

        public int NumberOfSamplesPerTrace()
        {
            return loader.GetNumberOfSamplesPerTrace();
        }

        /// <summary>
        /// Returns a tuple containing (first trace, last trace) 
        /// of traces held in current image
        /// </summary>
        /// <returns></returns>
        public (long, long) TraceRangeInCurrentImage()
        {
            // The whole file is the current image.
            return (0, NumberOfTracesInFile() - 1);
        }

        /// <summary>
        /// Get sample from a random trace in file.
        /// Iterate over all tiles, and count the range until match is found
        /// </summary>
        /// <param name="trace_index"></param>
        /// <param name="sample_index"></param>
        /// <returns></returns>
        public float GetSample(long trace_index, int sample_index)
        {
            // This loads every tile into the cache.
            var tiles = GetTiles();
            long tile_min = 0;
            long tile_max = 0;
            for (int i = 0; i < tiles.Count(); i++)
            {
                var mat = tiles[i];
                int width = mat.Cols;
                tile_max = tile_min + width;
                // does it fall in this tile?
                var correct_tile = trace_index >= tile_min && trace_index < tile_max;
                if (correct_tile)
                {
                    // For example, with widths 8000, 8000 and 3000, trace 16500 falls in tile 2 at
                    // column 500.
                    var tile_trace_index = trace_index - tile_min;
                    return mat.At<float>(sample_index, (int)tile_trace_index);
                }
                tile_min += width;
            }

            // A trace beyond the last tile reads as 0 rather than failing.
            return 0.0f;
        }

        /// <summary>
        /// Number of tiles
        /// </summary>
        /// <returns></returns>
        public int NumberOfTiles()
        {
            return tile_widths.Count;
        }

        /// <summary>
        /// Get the line as multiple Mat tiles next to each other
        /// Where each Mat has a width of max MAX_WIDTH traces
        /// - only relevant for Pro3.7 or later
        /// </summary>
        /// <returns></returns>
        public Mat GetLine()
        {
            int number_of_tiles = NumberOfTiles();
            List<Mat> mats = new List<Mat>();
            for (int i = 0; i < number_of_tiles; i++)
            {
                var mat = GetTile(i);
                mats.Add(mat);
            }
            // Concatenate each mat by placing them next to each other
            Mat full_mat = new Mat();
            // HConcat copies into a new Mat, so the caller owns full_mat. The cached tiles are not
            // affected.
            Cv2.HConcat(mats, full_mat);
            return full_mat;
        }

        public Mat CurrentImage()
        {
            return GetLine();
        }

        public long CurrentImageTraceToGlobalTrace(long local_trace)
        {
            return local_trace;
        }

        public long NumberOfTracesInCurrentImage()
        {
            return NumberOfTracesInFile();
        }

        /// <summary>
        /// Get min and max value of the whole file.
        /// Returns cached value if exists, otherwise calculates and caches
        /// </summary>
        /// <returns></returns>
        public double[] MinMax()
        {
            // The cache is never reset, because the line content is fixed once the line is loaded.
            if (min_max_cached == null)
            {
                // Basic chunking algorithm
                int tiles = NumberOfTiles();
                double[] mins = new double[tiles];
                double[] maxs = new double[tiles];

                for (int i = 0; i < tiles; i++)
                {
                    var mm = OpenCVUtils.MinMax(GetTile(i));
                    mins[i] = mm[0];
                    maxs[i] = mm[1];
                }

                // Enumerable.Min and Max throw when there are no tiles.
                var min = mins.Min();
                var max = maxs.Max();

                // cache
                min_max_cached = new double[] { min, max };
            }

            return min_max_cached;
        }

        /// <summary>
        /// Split the line into N tiles, and then take the mid of those tiles
        /// - needed for histrogram calculation and MeanStdDev calculation
        /// </summary>
        /// <returns></returns>
        private Mat GetMidSection()
        {
            int number_of_tiles = NumberOfTiles();

            // With an even number of tiles the two middle tiles are joined. For example, 4 tiles
            // gives tiles 1 and 2, and 5 tiles gives tile 2.
            if (number_of_tiles % 2 == 0)
            {
                var mid = number_of_tiles / 2;
                var m1 = GetTile(mid - 1);
                var m2 = GetTile(mid);
                var concatted = new Mat();
                Cv2.HConcat(m1, m2, concatted);
                return concatted;
            }

            var t = (number_of_tiles - 1) / 2;
            return GetTile(t);
        }

        /// <summary>
        /// Get the MeanStdDev of the full line.
        /// Returns cached value if exists, otherwise calculates and caches
        /// </summary>
        /// <returns></returns>
        public double[] MeanStdDev()
        {
            if (mean_stddev_cached == null)
            {                       
                using (var line = GetLine())
                {
                    // this method will return broken results if numer of samples
                    // is greater than Int.Max() - specifically when mat.Step() is called
                    mean_stddev_cached = OpenCVUtils.MeanStdDev(line);
                }
            }
            return mean_stddev_cached;
        }

        public Mat CalculateHistogram(double datamin, double datamax)
        {
            // Perform full iteration of file, and make a histogram based of the full file.
            double[] mm = MinMax();
            return OpenCVUtils.CalculateHistogram(GetTiles(), mm[0], mm[1]);
        }

        /// <summary>
        /// Get tile (tiled mat), use dictionary cache to cache values
        /// that have been read
        /// </summary>
        /// <param name="tile"></param>
        /// <returns></returns>
        public Mat GetTile(int tile)
        {
            if (!tile_cache.ContainsKey(tile))
            {
                // get start trace
                long trace_range_min = 0;

                // get width
                long trace_range_max = 0;

                // For example, widths 8000, 8000 and 3000 give tile 2 the traces 16000 up to 19000
                // (exclusive).
                for (int i = 0; i <= tile; i++)
                {
                    var tw = tile_widths[i];
                    trace_range_max += tw;
                    trace_range_min = trace_range_max - tw;
                }
              
                var mat = OpenCVUtils.MatFromSEGYSamples(loader,
                                                  trace_range_min,
                                                  trace_range_max);

                // Cache the tile
                tile_cache[tile] = mat;
            }
            // The returned Mat is the cached instance. A caller that disposes it leaves a disposed
            // Mat in the cache.
            return tile_cache[tile];
        }

        public Mat[] GetTiles()
        {
            int number_of_tiles = NumberOfTiles();
            Mat[] mats = new Mat[number_of_tiles];
            for (int i = 0; i < number_of_tiles; i++)
            {
                // Call GetTile to use the caching mechanism
                mats[i] = GetTile(i);
            }
            return mats;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Tiles handed out by GetTile or GetTiles are disposed here and cannot be used
                // afterwards.
                if (disposing)
                {
                    // dispose tiles
                    foreach (var item in this.tile_cache.Values)
                    {
                        item.Dispose();
                    }
                    this.tile_cache.Clear();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
