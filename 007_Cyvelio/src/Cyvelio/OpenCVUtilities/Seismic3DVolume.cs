using SegyInterop;
using System;
using OpenCvSharp;
using System.Collections.Generic;
using System.Linq;
using ArcGIS.Core.Geometry;
using Cyvelio.SeismicDataAccessor;

namespace Cyvelio.OpenCVUtilities
{
    /// <summary>
    /// Model of a 3D volume that is read one inline at a time. BuildCache must run before any
    /// member that uses grid, inline_cache or crossline_ranges, because all three are unset until
    /// then.
    /// </summary>
    public class Seismic3DVolume : ISeismicData, IDisposable
    {        
        private bool disposedValue;
        private ISeismicDataAccessor loader;
        private long trace_count;
        private int nr_of_samples_pr_trace;
        private int inline_pos = 189;
        private int crossline_pos = 193;

        // Dictionary with trace range for inline
        private Seismic3DGrid? grid;
        /// <summary>
        /// Maps each inline number to the inclusive (first trace, last trace) range of that inline
        /// in the file.
        /// </summary>
        public Dictionary<int, (long, long)> inline_cache;

        // Dictionary with cross line range for inline - is in general assymetric
        // e.g.  inline 1000 ranges from crossline 3000 to 4000
        //       inline 2000 ranges from crossline 3200 to 4200 for example      
        public Dictionary<int, (int, int)> crossline_ranges;

        // These are used internally to determine the step and direction in grid
        private int first_inline;
        private int last_inline;
        private int inline_step;
        private int current_inline;
        private int min_crossline;
        private int max_crossline;
        private int crossline_step;

        /// <summary>
        /// trace_count must be set before SetInlineCrosslineBytePositions, because that method
        /// reads the header of the last trace.
        /// </summary>
        public Seismic3DVolume(ISeismicDataAccessor loader_,
                               int inlineBytePos,
                               int crosslineBytePos)
        {
            loader = loader_;
            trace_count = loader.GetTraceCount();            
            SetInlineCrosslineBytePositions(inlineBytePos, crosslineBytePos);
            nr_of_samples_pr_trace = loader.GetNumberOfSamplesPerTrace();
        }

        /// <summary>
        /// Changing the byte positions after BuildCache leaves the caches and grid built from the
        /// old positions. Call BuildCache again.
        /// </summary>
        public void SetInlineCrosslineBytePositions(int inlineBytePos, 
                                                    int crosslineBytePos)
        { 
            inline_pos = inlineBytePos;
            crossline_pos = crosslineBytePos;

            // Determine the inline numbers in the beginning, and end
            // along with the inline step by reading the first 
            // trace header in file and the trace header after that
            // Assumption here is of consistent step in the whole file            
            first_inline = GetInlineNumber(0);
            // Trace order must follow inline order. Only the first and last traces are read, so
            // the inlines in between are not checked.
            last_inline = GetInlineNumber(trace_count - 1);

            long next_inline = NextInlineFromTrace(0);
            int next_inline_no = GetInlineNumber(next_inline);
            // The step sign follows the file order. For example, first inline 1000 and next inline
            // 1002 give step 2, and 1000 followed by 998 gives -2.
            inline_step = next_inline_no - first_inline;
            current_inline = first_inline;
        }

        public Seismic3DGrid? Grid
        {
            get => grid;
        }

        public int FirstInline
        {
            get => first_inline;
        }

        public int LastInline
        {
            get => last_inline;
        }

        public int InlineStep
        {
            get => inline_step;
        }

        public int CrosslineStep
        {
            get => crossline_step;
        }

        /// <summary>
        /// The setter does not validate. The value must be a key of inline_cache, otherwise
        /// TraceRangeInCurrentImage and the other current-image members throw KeyNotFoundException.
        /// </summary>
        public int CurrentInlineNumber
        {
            get => current_inline;
            set => current_inline = value;
        }

        /// <summary>
        /// Might be descending line - hence returning min and max as a tuple
        /// </summary>
        /// <returns></returns>
        public (int, int) MinMaxInlineNumber()
        {
            if (first_inline < last_inline)
            {
                return (first_inline, last_inline);
            }
            else
            {
                return (last_inline, first_inline);
            }
        }

        /// <summary>
        /// Find the extent of crossline numbers in this volume - min, max
        /// </summary>
        /// <returns></returns>
        public (int, int) MinMaxCrosslineNumber()
        {
            if (min_crossline < max_crossline)
            {
                return (min_crossline, max_crossline);
            }
            else
            {
                return (max_crossline, min_crossline);
            }
        }

        /// <summary>
        /// Enumerable.Min and Max throw on an empty sequence, so at least one inline must be
        /// cached.
        /// </summary>
        private void CalculateMinMaxCrosslineNumber()
        {
            List<int> allvalues = new List<int>();
            foreach (var item in crossline_ranges.Keys)
            {
                (int, int) r = crossline_ranges[item];
                int min = r.Item1;
                int max = r.Item2;
                allvalues.Add(min);
                allvalues.Add(max);
            }
            min_crossline = allvalues.Min();
            max_crossline = allvalues.Max();

            // Determine crossline step from:
            int first_xl_1 = GetCrosslineNumber(0);
            int second_xl_1 = GetCrosslineNumber(1);
            // The step is taken only from traces 0 and 1, so the first inline must have at least
            // two traces with a constant crossline step. For example, 3000 followed by 3002 gives
            // 2.
            crossline_step = second_xl_1 - first_xl_1;
        }

        /// <summary>
        /// Build up the cache with inlines and crosslines ranges
        /// </summary>
        public void BuildCache()
        {
            // Build cache of trace range per inline
            // - this reads through all traces in the file
            BuildInlineCache();

            // Determine the cross line ranges for inlines
            BuildCrosslineCache();
            
            // This must come after BuildCrosslineCache, since it reads crossline_ranges, and
            // before the grid is built, since the grid uses its min, max and step.
            CalculateMinMaxCrosslineNumber();

            // Build the 3D Grid
            grid = new Seismic3DGrid(first_inline, last_inline, inline_step,
                                    min_crossline, max_crossline, crossline_step);
        }

        /// <summary>
        /// The caches are left empty rather than null, and grid is kept. Lookups fail until
        /// BuildCache runs again.
        /// </summary>
        public void ClearCache()
        {
            crossline_ranges = new Dictionary<int, (int, int)>();
            inline_cache = new Dictionary<int, (long, long)>();
        }

        private void BuildCrosslineCache()
        {
            crossline_ranges = new Dictionary<int, (int, int)>();

            foreach (int inline in inline_cache.Keys)
            {
                (long min_trace, long max_trace) = inline_cache[inline];
                // Only the first and last trace of each inline are read. The pair is in trace
                // order, so it may be descending, and MinMaxCrosslineNumber puts it in order.
                int first_xl = GetCrosslineNumber(min_trace);
                int last_xl = GetCrosslineNumber(max_trace);
                crossline_ranges.Add(inline, (first_xl, last_xl));
            }
        }

        /// <summary>
        /// Build a cache of the trace range for every unique inline number
        /// </summary>
        private void BuildInlineCache()
        {
            // Each inline starts one trace after the previous inline ends, so the traces of an
            // inline must be contiguous. The inline numbers must also step by inline_step with no
            // gaps, or the lookup of inline - inline_step fails. For example, with 100 traces per
            // inline and inlines 1000, 1002 and 1004, the entries are 1000 → (0, 99), 1002 → (100,
            // 199) and 1004 → (200, 299).
            inline_cache = new Dictionary<int, (long, long)>();

            var start_inline_ = first_inline;
            var end_inline_ = last_inline;
            for (int inline = start_inline_;
                 inline_step > 0 ? inline <= end_inline_ : inline >= end_inline_;
                 inline = inline + inline_step)
            {
                // The last inline has no following inline to border against, so it runs to the
                // last trace in the file.
                if (inline == end_inline_)
                {
                    var previous_tuple = inline_cache[inline - inline_step];
                    var inline_min_trace = previous_tuple.Item2 + 1;

                    // last inline max trace will just be the last_trace
                    var inline_max_trace = trace_count - 1;
                    inline_cache.Add(inline, (inline_min_trace, inline_max_trace));
                    break;
                }

                // Item1 is the last trace of the current inline, and Item2 is the first trace of
                // the next inline.
                var traces = FindBorderTraces(inline, inline + inline_step);

                if (inline == start_inline_)
                {
                    // first inline min trace will be the first trace in the file
                    var inline_min_trace = (long)0;
                    var inline_max_trace = traces.Item1;

                    inline_cache.Add(inline, (inline_min_trace, inline_max_trace));
                }
                else
                {
                    var previous_tuple = inline_cache[inline - inline_step];
                    var inline_min_trace = previous_tuple.Item2 + 1;
                    var inline_max_trace = traces.Item1;
                    inline_cache.Add(inline, (inline_min_trace, inline_max_trace));
                }
            }
        }

        /// <summary>
        /// Get sample for a trace - this takes into account if its in currently loaded tile (line image)
        /// </summary>
        /// <param name="trace_index"></param>
        /// <param name="sample_index"></param>
        /// <returns></returns>
        public float GetSample(long trace_index, int sample_index)
        {
            // The image stores samples as rows and traces as columns, so the trace is converted to
            // a column local to the current inline.
            var (min_trace, max_trace) = TraceRangeInCurrentImage();
            bool in_current_image = (trace_index >= min_trace & trace_index <= max_trace);

            if (in_current_image)
            {
                using var mat = CurrentImage();
                var local_trace_index = trace_index - min_trace;
                return mat.At<float>(sample_index, (int)local_trace_index);
            }
            else
            {
                return loader.GetSample(trace_index, sample_index);
            }
        }

        public long CurrentImageTraceToGlobalTrace(long local_trace)
        {
            // For example, if the current inline covers traces (400, 599), local trace 5 is global
            // trace 405.
            return inline_cache[current_inline].Item1 + local_trace;
        }

        /// <summary>
        /// Get the trace for a given inline/ crossline combination.
        /// This might not be an exact match - we return the closest trace 
        /// on the given inline, that is also the closest to the given crossline number
        /// </summary>
        /// <param name="inline_index"></param>
        /// <param name="crossline_index"></param>
        /// <returns></returns>
        public long GetTraceFromIndex(int inline_index, int crossline_index)
        {
            var inline = grid.IndexToInline(inline_index);
            var crossline = grid.IndexToCrossline(crossline_index);

            var inline_range = inline_cache[inline];
            var xl_range = crossline_ranges[inline];

            long estimated_trace;
            // Range of traces on current inline
            long max_trace = inline_range.Item2;
            long min_trace = inline_range.Item1;

            // Range of cross line on current inline
            int max_xl = xl_range.Item2;
            int min_xl = xl_range.Item1;

            // This assumes the crosslines on the inline are evenly spaced. For example, min_xl
            // 3000, step 2 and crossline 3010 give offset 5, so the estimate is min_trace + 5.
            int estimated_offset = (crossline - min_xl) / crossline_step;
            estimated_trace = min_trace + estimated_offset;

            // Make sure estimated trace is within bounds
            estimated_trace = Math.Min(estimated_trace, max_trace);

            // We might hit on the correct crossline right away
            // otherwise we must traverse the traces on the inline - 
            // alternavely it might just be faster to perform linear
            // search on traces on inline - given likely high sample count
            int test_xl = GetCrosslineNumber(estimated_trace);
            if (test_xl == crossline)
            {
                return estimated_trace;
            }

            // otherwise do linear search on traces
            for (long trace = min_trace; trace <= max_trace; trace++)
            {
                int xl = GetCrosslineNumber(trace);
                if (xl == crossline)
                {
                    return trace;
                }
            }

            // no trace found
            return -1;
        }

        /// <summary>
        /// Based on the input header value, scalar From SEG-Y spec, returns the actual value 
        /// </summary>
        /// <param name="value_"></param>
        /// <param name="scalar"></param>
        /// <returns></returns>
        public static double ApplyScalar(int value_, int scalar)
        {
            var value = System.Convert.ToDouble(value_);
            if (scalar < -1)
            {
                value /= -scalar;
            }
            else if (scalar > 1)
            {
                value *= scalar;
            }
            return value;
        }

        /// <summary>
        /// When scalar_override is set, the header scalar is ignored and the value is multiplied by
        /// scalar_value.
        /// </summary>
        public static double ApplyScalar(int value_, int scalar, bool scalar_override, double scalar_value)
        {
            if (!scalar_override)
            {
                return ApplyScalar(value_, scalar);
            }
            return value_ * scalar_value;
        }

        /// <summary>
        /// Get the outline polygon for this volume
        /// </summary>
        /// <param name="x_coord_byte_pos"></param>
        /// <param name="y_coord_byte_pos"></param>
        /// <param name="scalar_byte_pos"></param>
        /// <param name="approxMethod"></param>
        /// <param name="sref"></param>
        /// <returns></returns>
        public Polygon GetOutlinePolygon(int x_coord_byte_pos,
                                         int y_coord_byte_pos,
                                         int scalar_byte_pos,
                                         bool scalar_override,
                                         double scalar_override_value,
                                         OpenCvSharp.ContourApproximationModes approxMethod,
                                         SpatialReference sref,
                                         CoordinateFormat xFormat = CoordinateFormat.SegByte,
                                         CoordinateFormat yFormat = CoordinateFormat.SegByte)
        {
            // Get all headers for file
            byte[][] headers = loader.GetTraceHeaders(0, NumberOfTracesInFile());            

            // create black, 1 channel 8 bit image size of inl, crossl
            using (var mat = (Mat)Mat.Zeros(NumberOfInlines(),
                                            NumberOfCrosslines(),
                                            MatType.CV_8UC1))
            {
                // Foreach header, find inl/cross and color in image white
                PolygonBuilderEx pb = new PolygonBuilderEx(sref);
                pb.HasZ = false;
                pb.HasM = false;
                // With a single inline the image has one row, so the contour column is used
                // directly as the trace index.
                var invert_image = NumberOfInlines() == 1;
                foreach (byte[] header in headers)
                {
                    int inl = loader.GetHeaderValue(header, inline_pos, 4);
                    int crossl = loader.GetHeaderValue(header, crossline_pos, 4);

                    int inline_index = grid.InlineToIndex(inl);
                    int crossline_index = grid.CrosslineToIndex(crossl);
                                    
                    mat.Set<byte>(inline_index, crossline_index, 255);
                }

                // Now find contours of image
                OpenCvSharp.Point[][] contours;
                HierarchyIndex[] hierarchyIndexes;
                Cv2.FindContours(mat, out contours, out hierarchyIndexes, 
                                 RetrievalModes.Tree, approxMethod);

                // Make points from each contour and make polygon
                // Contours are XY 
                for (int i = 0; i < contours.Length; i++)
                {
                    List<Coordinate2D> pts = new List<Coordinate2D>();
                    foreach (var point in contours[i])
                    {
                        // Given point it must be converted back to X and Y coordinates
                        var index_inl = point.X;
                        var index_xl = point.Y;

                        long trace_index;
                        if (invert_image)
                        {
                            trace_index= index_inl;
                        }
                        else
                        {
                            trace_index = GetTraceFromIndex(index_xl, index_inl);
                        }                    
                        // Contour points that resolve to no trace are dropped, so a part may have
                        // fewer points than its contour.
                        if (trace_index >= 0 && trace_index < headers.Length)
                        {
                            byte[] header = headers[trace_index];
                            double x;
                            // Float coordinates are read as stored, and no scalar is applied.
                            if (xFormat == CoordinateFormat.Float)
                            {
                                x = loader.ReadFloatFieldFromHeader(header, x_coord_byte_pos, 4,true);
                            }
                            else
                            {
                                var x_ = loader.GetHeaderValue(header, x_coord_byte_pos, 4);
                                // With an override the scalar is not read. The override overload
                                // ignores it.
                                int scalar = 0;
                                if (!scalar_override)
                                {
                                   scalar = loader.GetHeaderValue(header, scalar_byte_pos, 2);
                                }
                                x = ApplyScalar(x_, scalar, 
                                                scalar_override, scalar_override_value);
                            }
                            double y;
                            if (yFormat == CoordinateFormat.Float)
                            {
                                y = loader.ReadFloatFieldFromHeader(header, y_coord_byte_pos, 4,true);
                            }       
                            else
                            {
                                var y_ = loader.GetHeaderValue(header, y_coord_byte_pos, 4);
                                int scalar = 0;
                                if (!scalar_override)
                                {
                                    scalar = loader.GetHeaderValue(header, scalar_byte_pos, 2);
                                }
                                y = ApplyScalar(y_, scalar,
                                                scalar_override, scalar_override_value);
                            }
                            pts.Add(new Coordinate2D(x,y));
                        }
                    }
                    pb.AddPart(pts);
                }

                return pb.ToGeometry();
            }
        }

        /// <summary>
        /// Return outline points - containing X and Y, for the valid trace headers in this volume
        /// 
        /// The point list its not guaranteed to start and end at the same spot - get the full 
        /// outline 
        /// </summary>
        /// <param name="x_coord_byte_pos"></param>
        /// <param name="y_coord_byte_pos"></param>
        /// <param name="scalar_byte_pos"></param>
        /// <returns></returns>
        public IList<Coordinate2D> GetOutlinePoints(int x_coord_byte_pos,
                                                    int y_coord_byte_pos,
                                                    int scalar_byte_pos,
                                                    bool scalar_override,
                                                    double scalar_override_value,
                                                    OpenCvSharp.ContourApproximationModes approxMethod,
                                                    CoordinateFormat xFormat = CoordinateFormat.SegByte,
                                                    CoordinateFormat yFormat = CoordinateFormat.SegByte)
        {
            // Get all headers for file
            byte[][] headers = loader.GetTraceHeaders(0, NumberOfTracesInFile());

            // create black, 1 channel 8 bit image size of inl, crossl
            using (var mat = (Mat)Mat.Zeros(NumberOfInlines(),
                                            NumberOfCrosslines(),
                                            MatType.CV_8UC1))
            {
                List<Coordinate2D> return_points = new List<Coordinate2D>();

                // Foreach header, find inl/cross and color in image white            
                var invert_image = NumberOfInlines() == 1;
                foreach (byte[] header in headers)
                {
                    int inl = loader.GetHeaderValue(header, inline_pos, 4);
                    int crossl = loader.GetHeaderValue(header, crossline_pos, 4);

                    int inline_index = grid.InlineToIndex(inl);
                    int crossline_index = grid.CrosslineToIndex(crossl);

                    mat.Set<byte>(inline_index, crossline_index, 255);
                }

                // Now find contours of image
                OpenCvSharp.Point[][] contours;
                HierarchyIndex[] hierarchyIndexes;
                Cv2.FindContours(mat, out contours, out hierarchyIndexes,
                                 RetrievalModes.Tree, approxMethod);

                // Make points from each contour
                // Contours are XY 
                for (int i = 0; i < contours.Length; i++)
                {               
                    foreach (var point in contours[i])
                    {
                        // Given point it must be converted back to X and Y coordinates
                        var index_inl = point.X;
                        var index_xl = point.Y;

                        long trace_index;
                        if(invert_image)
                        {
                            trace_index= index_inl;
                        }
                        else
                        {
                            trace_index = GetTraceFromIndex(index_xl, index_inl);                        
                        }                                         

                        if (trace_index >= 0 && trace_index < headers.Length)
                        {
                            byte[] header = headers[trace_index];
                            double x;
                            if (xFormat == CoordinateFormat.Float)
                            {
                                x = loader.ReadFloatFieldFromHeader(header, x_coord_byte_pos, 4, true);
                            }
                            else
                            {
                                var x_ = loader.GetHeaderValue(header, x_coord_byte_pos, 4);
                                int scalar = 0;
                                if (!scalar_override)
                                {
                                   scalar = loader.GetHeaderValue(header, scalar_byte_pos, 2);
                                }
                                x = ApplyScalar(x_, scalar, scalar_override, scalar_override_value);
                            }
                            double y;
                            if (yFormat == CoordinateFormat.Float)
                            {
                                y = loader.ReadFloatFieldFromHeader(header, y_coord_byte_pos, 4, true);
                            }
                            else
                            {
                                var y_ = loader.GetHeaderValue(header, y_coord_byte_pos, 4);
                                int scalar = 0;
                                if (!scalar_override)
                                {
                                    scalar = loader.GetHeaderValue(header, scalar_byte_pos, 2);
                                }
                                y = ApplyScalar(y_, scalar, scalar_override, scalar_override_value);
                            }
                            return_points.Add(new Coordinate2D(x, y));
                        }
                    }                
                }

                return return_points;            
            }
        }

        /// <summary>
        /// Take 3 points of first, last and crossline number
        /// - should be close to the line ground truth - but might not be perfect
        /// </summary>
        public IList<Coordinate2D> GetOutline_Quick(
             int x_coord_byte_pos,
             int y_coord_byte_pos,
             int scalar_byte_pos,
             bool scalar_override,
             double scalar_override_value
            )
        {
            // These are the three coordinates to return in this order.
            // we do a rotating counter clockwise to form a closed polygon
            // 3 - 1
            // | /
            // 2
            List<Coordinate2D> cn3 = new List<Coordinate2D>();
            List<Coordinate2D> cn1 = new List<Coordinate2D>();
            List<Coordinate2D> cn2a = new List<Coordinate2D>();
            List<Coordinate2D> cn2b = new List<Coordinate2D>();


            // Coordinate 3:
            // Iterate over all traces on first inline           
            var border_traces = this.GetInlineTraceRange(first_inline);

            var (start3, end3) = border_traces;
            var segytraces = loader.GetTraces(start3, end3 + 1);

            foreach (var segytrace in segytraces)
            {
                int C = loader.GetHeaderValue(segytrace.header, x_coord_byte_pos, 4);
                int D = loader.GetHeaderValue(segytrace.header, y_coord_byte_pos, 4);

                int scalar = 0;
                if(!scalar_override)
                {
                    scalar = loader.GetHeaderValue(segytrace.header, scalar_byte_pos, 2);
                }
                double Cn = ApplyScalar(C, scalar, scalar_override, scalar_override_value);
                double Dn = ApplyScalar(D, scalar, scalar_override, scalar_override_value);

                cn3.Add(new Coordinate2D(Cn, Dn));
            }

            // Coordinate 1+2:            
            // Iterate over all inline border traces
            foreach (var inline in this.inline_cache.Keys)
            {
                // The first and last inlines are skipped here because all of their traces are
                // already in cn3 and cn1.
                if (inline == first_inline || inline == last_inline) continue;
              
                border_traces = this.GetInlineTraceRange(inline);

                // Process begin border trace
                var (begin_inline_trace, end_inline_trace) = border_traces;
                var x_ = loader.GetTraceHeaderValue(begin_inline_trace, x_coord_byte_pos, 4); ;
                var y_ = loader.GetTraceHeaderValue(begin_inline_trace, y_coord_byte_pos, 4);
                var scalar = loader.GetTraceHeaderValue(begin_inline_trace, scalar_byte_pos, 2);
                var x = ApplyScalar(x_, scalar, scalar_override, scalar_override_value);
                var y = ApplyScalar(y_, scalar, scalar_override, scalar_override_value);                                

                cn2a.Add(new Coordinate2D(x, y));

                // Process end border trace
                x_ = loader.GetTraceHeaderValue(end_inline_trace, x_coord_byte_pos, 4); ;
                y_ = loader.GetTraceHeaderValue(end_inline_trace, y_coord_byte_pos, 4);
                scalar = loader.GetTraceHeaderValue(end_inline_trace, scalar_byte_pos, 2);
                x = ApplyScalar(x_, scalar, scalar_override, scalar_override_value);
                y = ApplyScalar(y_, scalar, scalar_override, scalar_override_value);

                cn2b.Add(new Coordinate2D(x, y));
            }

            // Coordinate 1:
            border_traces = this.GetInlineTraceRange(last_inline);
            (start3, end3) = border_traces;
            segytraces = loader.GetTraces(start3, end3 + 1);

            foreach (var segytrace in segytraces)
            {
                int C = loader.GetHeaderValue(segytrace.header, x_coord_byte_pos, 4);
                int D = loader.GetHeaderValue(segytrace.header, y_coord_byte_pos, 4);
                int scalar = 0;
                if(!scalar_override)
                {
                    scalar = loader.GetHeaderValue(segytrace.header, scalar_byte_pos, 2);
                }
                double Cn = ApplyScalar(C, scalar, scalar_override, scalar_override_value);
                double Dn = ApplyScalar(D, scalar, scalar_override, scalar_override_value);

                cn1.Add(new Coordinate2D(Cn, Dn));
            }

            // The last inline and the begin border traces are walked back
            // so that the points form a closed ring
            cn2a.Reverse();
            cn1.Reverse();

            // The ring goes along the first inline, then up the end traces, back along the last
            // inline, and down the begin traces.
            var result = cn3.Concat(cn2b).Concat(cn1).Concat(cn2a).ToList();
            return result;
        }

        public int NumberOfInlines()
        {
            return grid.NumberOfInlines();
        }

        public int NumberOfCrosslines()
        {
            return grid.NumberOfCrosslines();
        }

        public bool InlinesInc()
        {
            return first_inline < last_inline;
        }

        /// <summary>
        /// Reads the count from the loader on each call rather than using trace_count.
        /// </summary>
        public long NumberOfTracesInFile()
        {
            return loader.GetTraceCount();
        }

        public int NumberOfSamplesPerTrace()
        {
            return loader.GetNumberOfSamplesPerTrace();
        }

        /// <summary>
        /// Get a header value for a given trace index. 
        /// </summary>
        /// <param name="trace"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public int GetTraceHeaderValue(long trace, int position, int width)
        {
            return loader.GetTraceHeaderValue(trace, position, width);
        }

        /// <summary>
        /// Get the Inline number for a given trace index, by reading a 4 byte number
        /// from the inline byte position in the trace header
        /// </summary>
        /// <param name="trace_index"></param>
        /// <returns></returns>
        public int GetInlineNumber(long trace_index)
        {
            return loader.GetTraceHeaderValue(trace_index, inline_pos, 4);
        }

        /// <summary>
        /// Get the crossline number for a given trace index, by reading a 4 byte number
        /// from the crossline byte position in the trace header
        /// </summary>
        /// <param name="trace_index"></param>
        /// <returns></returns>
        public int GetCrosslineNumber(long trace_index)
        {
            return loader.GetTraceHeaderValue(trace_index, crossline_pos, 4);
        }

        /// <summary>
        /// Returns the index of the first trace (segy trace) that has a different
        /// inline number counting from the input trace (inclusive input trace)
        /// - this is used to find the index of the next line
        /// </summary>
        /// <param name="trace"></param>
        /// <returns></returns>
        public long NextInlineFromTrace(long trace)
        {
            // This is a linear scan. It returns -1 when every trace from the input trace to the
            // end has the same inline.
            int current_inline = GetInlineNumber(trace);
            for (long t = trace; t < trace_count; t++)
            {
                int inline = GetInlineNumber(t);
                if (inline != current_inline)
                {
                    return t;
                }
            }
            return -1;  // not found
        }

        /// <summary>
        /// Returns the index of the last trace before the input trace that has a
        /// different inline number (counting backwards, inclusive input trace)
        /// - this is used to determine the last trace
        /// in the previous inline given an input trace
        /// </summary>
        /// <param name="trace"></param>
        /// <returns></returns>
        public long PreviousInlineFromTrace(long trace)
        {
            int current_inline = GetInlineNumber(trace);
            for (long t = trace; t >= 0; t--)
            {
                int inline = GetInlineNumber(t);
                if (inline != current_inline)
                {
                    return t;
                }
            }
            // Returns -1 when no earlier trace has a different inline.
            return -1;
        }

        /// <summary>
        /// Implements a binary search algorithm to find a trace with a given inline
        /// - relies on constant step in inlines
        /// </summary>
        /// <param name="inline"></param>
        /// <returns></returns>
        public long FindTraceWithInline(int inline)
        {
            return FindTraceWithInline(inline, 0, trace_count - 1);
        }

        private long FindTraceWithInline(int inline,
                                         long trace_range_min,
                                         long trace_range_max)
        {
            int trace_range_min_inline = GetInlineNumber(trace_range_min);
            int trace_range_max_inline = GetInlineNumber(trace_range_max);

            // trace doesnt exist with given inline                        
            if (inline < Math.Min(trace_range_min_inline, trace_range_max_inline) ||
                inline > Math.Max(trace_range_min_inline, trace_range_max_inline))
                return -1;

            // Success (bounds)
            if (trace_range_min_inline == inline)
                return trace_range_min;
            if (trace_range_max_inline == inline)
                return trace_range_max;

            // Success or no success (for GT)
            var test_traces = trace_range_max - trace_range_min;

            // The end traces were already checked above, so ranges of 0 or 1 have no inner trace
            // left to test.
            if (test_traces == 0)
                return -1;
            if (test_traces == 1)
                return -1;
            if (test_traces == 2)
            {
                return FindTraceWithInline(inline,
                                          trace_range_min + 1,
                                          trace_range_max);
            }

            if (test_traces == 3)
            {
                return FindTraceWithInline(inline,
                                  trace_range_min + 1,
                                  trace_range_max - 1);
            }

            // Even or odd?
            if (test_traces % 2 == 1)
                test_traces = test_traces - 1;

            // Lets look at first part of search space
            var mid = FindTraceWithInline(inline,
                                          trace_range_min + 1,
                                          trace_range_min + test_traces / 2);

            if (mid != -1)
                return mid;

            // Lets look at mid section
            return FindTraceWithInline(inline,
                                  trace_range_min + 1 + test_traces / 2,
                                  trace_range_max - 1);
        }

        /// <summary>
        /// Find the borders between 2 inlines
        /// </summary>
        /// <param name="inline_1"></param>
        /// <param name="inline_2"></param>
        /// <returns></returns>
        public (long, long) FindBorderTraces(int inline_1, int inline_2)
        {
            // Find first trace
            long first_trace = FindTraceWithInline(inline_1);

            // Find second trace
            long second_trace = FindTraceWithInline(inline_2);

            return FindBorderTraces(inline_1, inline_2, first_trace, second_trace);
        }

        /// <summary>
        /// This requires trace_inline_1 to lie on inline_1 and trace_inline_2 on inline_2. It
        /// narrows the gap until the two traces are adjacent across the inline change.
        /// </summary>
        private (long, long) FindBorderTraces(int inline_1, int inline_2, 
            long trace_inline_1, long trace_inline_2)
        {
            // Perform a binary search, on traces on the file.
            var test_traces = trace_inline_2 - trace_inline_1;

            // Success, if only 1 trace has a different inline, than compare_inline            
            if (test_traces == 1)
            {
                return (trace_inline_1, trace_inline_2);
            }

            // If only a few traces exists between the two border inlines,
            // then look closely at the traces to make sure
            // we have found the last trace
            if (test_traces < 6)
            {
                for (long trace = trace_inline_1; trace < trace_inline_2; trace++)
                {
                    int inl_prev = GetInlineNumber(trace);
                    int inl_next = GetInlineNumber(trace + 1);

                    if (inl_prev != inl_next)
                    {                        
                        return (trace, trace + 1);
                    }
                }

                return (-1, -1);
            }

            // if test traces are uneven, lets remove 1 trace;
            if (test_traces % 2 == 1)
            {
                test_traces -= 1;
            }

            // Binary style divide and conquer search space:
            // If the mid trace has the same inline as the first
            // compare inline, then continue searching in the 
            // upper half in trace index, otherwise in the lower half
            var mid = trace_inline_1 + test_traces / 2;
            var mid_inline = GetInlineNumber(mid);

            if (mid_inline == inline_1)
            {
                return FindBorderTraces(inline_1, inline_2, mid, trace_inline_2);
            }

            else if (mid_inline == inline_2)
            {
                return FindBorderTraces(inline_1, inline_2, trace_inline_1, mid);
            }
            else
            {
                // A mid trace on neither inline means another inline lies between them, and no
                // border is reported.
                return (-1, -1);
            }

        }

        /// <summary>
        /// Return a trace range which contains all traces with a given inline number,
        /// the inline must exist
        /// </summary>
        /// <param name="inline"></param>
        /// <returns></returns>
        public (long, long) GetInlineTraceRange(int inline)
        {
            // Dictionary indexer: an inline that is not cached throws KeyNotFoundException.
            return inline_cache[inline];
        }

        public (long, long) TraceRangeInCurrentImage()
        {
            return inline_cache[current_inline];
        }

        public Mat GetCurrentInline()
        {
            return GetInline(current_inline);
        }

        public Mat GetInline(int inline)
        {
            // Get the first/last traces for inline
            var (inline_start, inline_end) = GetInlineTraceRange(inline);

            // Extract all the
            // (inline_max - inline_min) samples from the SEG-Y file
            return OpenCVUtils.MatFromSEGYSamples(loader, inline_start, inline_end + 1);
        }

        /// <summary>
        /// Builds a new Mat on every call and does not cache it. The caller owns it and must
        /// dispose it.
        /// </summary>
        public Mat CurrentImage()
        {
            return GetCurrentInline();
        }

        public long NumberOfTracesInCurrentImage()
        {
            (var min_trace, var max_trace) = inline_cache[current_inline];
            // The range is inclusive. For example, (400, 599) gives 200 traces.
            return (max_trace - min_trace) + 1;
        }

        /// <summary>
        /// The single Mat is new and is not cached, so the caller disposes it.
        /// </summary>
        public Mat[] GetTiles()
        {
            Mat mat = CurrentImage();
            return new Mat[] { mat };
        }

        public double[] MinMax()
        {
            using (Mat mat = CurrentImage())
            {
                return OpenCVUtils.MinMax(mat);
            }
        }

        public double[] MeanStdDev()
        {
            using (Mat mat = CurrentImage())
            {
                return OpenCVUtils.MeanStdDev(mat);
            }
        }

        /// <summary>
        /// The volume disposes the loader it was given, so the loader must not be used after the
        /// volume is disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    loader?.Dispose();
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
