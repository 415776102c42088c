/*
 * Scans every trace of a SEG-Y file through a `SegyLoader`, building a text report and summary
 * statistics about trace navigation. `StartScan` resets the report and runs the 2D or 3D scan
 * chosen in the constructor. The scan reads header fields at the public byte locations, so those
 * and the coordinate-scalar settings must be set before `StartScan`. The 2D scan fills coordinate
 * extents, adjacent-point distance statistics and the highest Z-score pairs; the 3D scan fills
 * coordinate extents and reports inline/crossline ranges. The static helpers compute
 * consecutive-point distances and absolute Z-scores; `GetReport` returns the accumulated text.
 */
using Cyvelio.OpenVds;
using CyvelioOpenVdsToolsManaged;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using Segy;
using System;
using System.Linq;
using System.Text;

namespace Cyvelio
{
    public class SEGYScannerCoordinateStats
    {
        /// <summary>
        /// Chooses which scan `StartScan` runs.
        /// </summary>
        public enum Dimension
        {
            D2, D3
        }

        /// <summary>
        /// When false, each trace's own header scalar scales its coordinates; when true, that
        /// scalar is ignored and `CoordinateScalar` multiplies the raw values instead.
        /// </summary>
        public bool OverrideCoordinateScalar = false;
        private Dimension dimension;
        private SegyLoader loader;

        /// <summary>
        /// Report buffer shared by every `AddLine`/`AddSection` call; replaced with an empty
        /// builder at each `StartScan`.
        /// </summary>
        private StringBuilder sb;


        /// <summary>
        /// Coordinates of the first and last trace in file order, not the extremes; set by both
        /// scans.
        /// </summary>
        private double xstart;
        private double ystart;
        private double xstop;
        private double ystop;
        /// <summary>
        /// Coordinate extents over all traces; set by both scans.
        /// </summary>
        private double xmin;
        private double xmax;
        private double ymin;
        private double ymax;

        /// <summary>
        /// Adjacent-trace distance statistics; only the 2D scan assigns these, so they stay 0 after
        /// a 3D scan.
        /// </summary>
        private double nav_interpoint_distance_min;
        private double nav_interpoint_distance_max;
        private double nav_interpoint_distance_mean;
        private double nav_interpoint_distance_stddev;
        /// <summary>
        /// Adjacent-trace pairs taken from the end of the sort order, at most ten, listed
        /// last-sorted first; assigned only by the 2D scan.
        /// </summary>
        public ZScore[] HighZScoreTraces;

        private int inlineMin;
        private int inlineMax;

        private int crossLineMin;
        private int crossLineMax;

        //SEGY62 Trace header byte locations
        public int ByteLocationTraceIndex = Segy.TraceHeaderFields.EnsembleNumber.ByteLocation;
        /// <summary>
        /// Header byte offsets read as 4-byte integers; the defaults come from
        /// `Segy.TraceHeaderFields` and can be overridden before scanning.
        /// </summary>
        public int ByteLocationXCoord = Segy.TraceHeaderFields.EnsembleXCoordinate.ByteLocation;
        public int ByteLocationYCoord = Segy.TraceHeaderFields.EnsembleYCoordinate.ByteLocation;
        /// <summary>
        /// Multiplier used only when `OverrideCoordinateScalar` is true; e.g. 0.01 turns a raw
        /// 123456 into 1234.56.
        /// </summary>
        public double CoordinateScalar = 1.0;

        /// <summary>
        /// Offsets of the inline and crossline numbers, read only by the 3D scan.
        /// </summary>
        public int ByteLocationInline = Segy.TraceHeaderFields.Inline.ByteLocation;
        public int ByteLocationCrossline = Segy.TraceHeaderFields.Crossline.ByteLocation;

        public double XStart { get { return xstart; } }
        public double YStart { get { return ystart; } }

        public double XStop { get { return xstop; } }
        public double YStop { get { return ystop; } }

        public double XMin { get { return xmin; } }
        public double XMax { get { return xmax; } }
        public double YMin { get { return ymin; } }
        public double YMax { get { return ymax; } }

        public double NavigationPointsInterdistanceMin { get { return nav_interpoint_distance_min; } }
        public double NavigationPointsInterdistanceMax { get { return nav_interpoint_distance_max; } }
        public (double mean, double stddev) NavigationInterpointDistanceMeanStdDev { get { return (nav_interpoint_distance_mean, nav_interpoint_distance_stddev); } }

        //Survey3D stats
        public int InlineMin { get { return (inlineMin); } }
        public int InlineMax { get { return (inlineMax); } }

        public int CrossLineMin { get { return (crossLineMin); } }
        public int CrossLineMmax { get { return (crossLineMax); } }


        /// <summary>
        /// Only stores the loader and dimension; no trace is read until `StartScan`.
        /// </summary>
        public SEGYScannerCoordinateStats(SegyLoader segyLoader, Dimension d)
        {
            this.loader = segyLoader;
            this.dimension = d;
            this.sb = new StringBuilder();
            
        }

        /// <summary>
        /// Replacing the builder means repeated scans do not append to an earlier report. The two
        /// separate checks cover the two enum values, so one scan runs per call.
        /// </summary>
        public void StartScan()
        {

            sb = new StringBuilder();
            AddLine("# Scan started at ", DateTime.Now.ToString());

            if (dimension == Dimension.D2)
            {
                Scan2D();
            }

            if (dimension == Dimension.D3)
            {
                Scan3D();
            }

        }

        /// <summary>
        /// Reads trace number and scaled coordinates for each trace, then reports first/last
        /// points, extents and zero-coordinate counts. It also reports the pattern of trace-number
        /// steps and adjacent-point distance statistics with the largest Z-score outliers. At least
        /// one trace is required, since element 0 and the last element are read unconditionally.
        /// </summary>
        private void Scan2D()
        {

            long numberOfTraces = loader.GetNumberOfTraces();
            AddLine("Number of traces", numberOfTraces);

            long[] traceindices = new long[numberOfTraces];
            double[] xcoords = new double[numberOfTraces];
            double[] ycoords = new double[numberOfTraces];



            // The trace number is read from a configurable offset so the step analysis below can
            // test different header positions.
            int byteindex = ByteLocationTraceIndex;
            long nx0countzero = 0;
            long ny0countzero = 0;

            for (long t = 0; t < numberOfTraces; t++)
            {
                byte[] tracearray = loader.GetTrace(t);

                // Stored per trace so consecutive numbers can be compared after the loop.
                int tracenumber = loader.ReadFieldFromHeader(tracearray, byteindex, 4);
                traceindices[t] = tracenumber;

                //SEGY SPECIFIC HARD CODING

                //Read using hardcoded SEGY format locations
                int txn = loader.ReadFieldFromHeader(tracearray, ByteLocationXCoord, 4);
                int tyn = loader.ReadFieldFromHeader(tracearray, ByteLocationYCoord, 4);

                double txd = Convert.ToDouble(txn);
                double tyd = Convert.ToDouble(tyn);

                if (OverrideCoordinateScalar == false)
                {
                    // Header scalar handling: a negative scalar divides, e.g. raw 123456 with −100
                    // gives 1234.56. A value above 1 multiplies, e.g. 123456 with 10 gives
                    // 1234560. Values 0 and 1 hit neither branch and leave coordinates unchanged.
                    int coordinateScalarInt = loader.ReadFieldFromHeader(tracearray, TraceHeaderFields.CoordinateScalar.ByteLocation, (int)TraceHeaderFields.CoordinateScalar.FieldWidth);

                    //From the SEGY standard: 71-72	scaleCoordinates 	int 	Scale factor for (73-88), see below
                    //• If positive, scalar is used as a multiplier 
                    //• If negative, scalar is used as a divisor 
                    //• A value of zero is treated as a scalar value of 1


                    if (coordinateScalarInt < 0)
                    {
                        txd = txd / Math.Abs(coordinateScalarInt);
                        tyd = tyd / Math.Abs(coordinateScalarInt);

                    }
                    if (coordinateScalarInt > 1)
                    {
                        txd = txd * coordinateScalarInt;
                        tyd = tyd * coordinateScalarInt;
                    }
                }


                double tx;
                double ty;

                tx = txd;
                ty = tyd;



                // Runs after the header path is skipped, so exactly one kind of scaling applies to
                // each trace.
                if (OverrideCoordinateScalar)
                {
                    //Just assume cordinates have been provided with the correct scaling
                    tx = tx * CoordinateScalar;
                    ty = ty * CoordinateScalar;
                }


                xcoords[t] = tx;
                ycoords[t] = ty;

                // Exact-zero coordinates are counted after scaling; they still take part in the
                // extents and distances below.
                if (tx == 0.0)
                {
                    nx0countzero++;
                }

                if (ty == 0.0)
                {
                    ny0countzero++;
                }
            }

            AddSection("Coordinates of first and last traces");
            // File-order endpoints, which need not be the extreme coordinates.
            this.xstart = xcoords[0];
            this.ystart = ycoords[0];
            this.xstop = xcoords[numberOfTraces - 1];
            this.ystop = ycoords[numberOfTraces - 1];
            AddLine("XFirst", xstart);
            AddLine("YFirst", ystart);
            AddLine("XLast", xstop);
            AddLine("YLast", ystop);

            //get the min and max of xcoords and ycoords

            this.xmin = MathNet.Numerics.Statistics.ArrayStatistics.Minimum(xcoords);
            this.xmax = MathNet.Numerics.Statistics.ArrayStatistics.Maximum(xcoords);
            this.ymin = MathNet.Numerics.Statistics.ArrayStatistics.Minimum(ycoords);
            this.ymax = MathNet.Numerics.Statistics.ArrayStatistics.Maximum(ycoords);

            AddSection("Navigation Extent");
            AddLine("XMin", XMin);
            AddLine("YMin", YMin);
            AddLine("XMax", XMax);
            AddLine("YMax", YMax);


            AddSection("Number of coordinates equal to 0");
            AddLine("X", nx0countzero);
            AddLine("Y", ny0countzero);

            AddSection($"Checking consecutive values for irregular trace numbering at byte position {byteindex}");
            AddSection("This numbering is usually read from byte positions 1, 5, 9, 13, 17, or 21");


            // One entry per neighbouring pair, n − 1 in all; e.g. trace numbers 101, 102, 104 give
            // differences 1 and 2.
            var distances = new EnsembleNumberDistance[numberOfTraces - 1];
            for (long i = 0; i < (numberOfTraces - 1); i++)
            {
                long tn0 = traceindices[i];
                long tn1 = traceindices[i + 1];
                long tdistance = tn1 - tn0;
                var d = new EnsembleNumberDistance { trace0 = i, trace1 = i + 1, number0 = tn0, number1 = tn1, distance = tdistance };

                distances[i] = d;

            }

            // Groups pairs by their number difference; a regular counter gives a single group such
            // as difference 1.
            var distinctDistances = distances.GroupBy(x => x.distance);
            var countDistinctDistances = distinctDistances.Count();

            // Under 50 distinct differences the field is treated as a trace counter and each
            // difference is reported; otherwise the report is skipped as noise.
            if (countDistinctDistances < 50)
            {
                
                foreach (var group in distinctDistances)
                {
                    long key = group.Key;
                    long count = group.LongCount();
                    // Rare differences (fewer than 10 pairs) also list their pairs so irregular
                    // spots can be located.
                    if (count < 10)
                    {
                        // This local builder shadows the report field; it only collects the pair
                        // list, and `AddLine` still writes to the report.
                        var sb = new StringBuilder();
                        foreach (var g in group)
                        {
                            // Pairs are printed with 1-based trace positions, not header trace
                            // numbers.
                            sb.Append($"({g.trace0 + 1}, {g.trace1 + 1})");
                        }
                        AddLine($"Number of trace pairs with consecutive number difference = {key} : {count}. The trace pair(s) : {sb.ToString()} ");
                    }
                    else
                    {
                        AddLine($"Number of trace pairs with consecutive number difference = {key} : {count}");
                    }


                }
            }
            else
            { 
            AddLine($"Found {countDistinctDistances} different values for consecutive trace number differences. Byte position {this.ByteLocationTraceIndex} is therefore assumed not to indicate trace numbering, skipping report");
            }


            AddSection("Distances between adjacent traces");
            // Straight-line distance between each trace and the next, n − 1 entries.
            ZScore[] deltas = CalculateInterpointDistances(xcoords, ycoords);

            var distances_e = deltas.Select(z => z.euclidDistance).ToArray();

            nav_interpoint_distance_min = MathNet.Numerics.Statistics.ArrayStatistics.Minimum(distances_e);
            nav_interpoint_distance_max = MathNet.Numerics.Statistics.ArrayStatistics.Maximum(distances_e);

            AddLine("Minimum distance", NavigationPointsInterdistanceMin);
            AddLine("Maximum distance", NavigationPointsInterdistanceMax);

            var numberOfDistances = deltas.Length;
            // Zero distance means two neighbouring traces share identical coordinates.
            long numberOfZeroDistance = 0;
            for (int i = 0; i < numberOfDistances; i++)
            {
                if (deltas[i].euclidDistance == 0.0)
                {
                    numberOfZeroDistance++;
                }
            }
            AddLine("Number of point pairs with duplicate coordinates", numberOfZeroDistance);



            (this.nav_interpoint_distance_mean, this.nav_interpoint_distance_stddev) = MathNet.Numerics.Statistics.ArrayStatistics.MeanStandardDeviation(distances_e);

            AddLine("Mean distance", nav_interpoint_distance_mean);
            AddLine("Distances standard deviation", nav_interpoint_distance_stddev);

            AddSection("The 10 adjacent trace pairs with highest navigation point distance Z score.");
            AddSection("This indicates how much the distance between the points deviates from the mean.");
            AddSection("High Z scores could mean outliers or duplicate coordinates with zero spacing.");
            
            // Fills each pair's `zScore` in place as |distance − mean| / stddev; e.g. mean 25 and
            // stddev 5 give 3 for a distance of 40 and 5 for a duplicate point at distance 0.
            InterpointDistanceZScoresAbs(deltas, nav_interpoint_distance_mean, nav_interpoint_distance_stddev);

            //Exceptionally inefficient to sort only to throw away the rest of the results.
            System.Array.Sort(deltas, (ZScore z1, ZScore z2) => { return z1.CompareTo(z2); });

            // With ten or fewer pairs this is the sorted array itself, so the reverse below
            // reorders `deltas` in place; with more, the range expression copies the last ten.
            ZScore[] topZScores = deltas;
                
            //Top x outliers such as 10
            if (deltas.Length > 10)
            {
                    
                topZScores = deltas[^10..];
            }
            // Reversed so the report lists entries from the end of the sort order backwards.
            Array.Reverse(topZScores);

            HighZScoreTraces = topZScores;
            for (long i = 0; i < HighZScoreTraces.Length; i++)
            {
                ZScore z = topZScores[i];
                double zscore = z.zScore;
                double distance = z.euclidDistance;
                // Shifted to 1-based trace positions for the report.
                long traceIndex1 = z.traceIndex1 + 1;
                long traceIndex2 = z.traceIndex2 + 1;
                string label = string.Format("({0}, {1}) : Z score = {2}, distance = {3} ", traceIndex1, traceIndex2, zscore, distance);
                AddLine(label);
            }


            
            

            AddLine("# Scan finished at ", DateTime.Now.ToString());


        }

        /// <summary>
        /// Reads scaled coordinates and inline/crossline numbers for every trace into
        /// `Survey3DPoint` records. It then reports first/last values, coordinate extents,
        /// inline/crossline ranges and distinct counts. At least one trace is required for the
        /// first/last lookups. Unlike the 2D scan, no distance statistics are computed here.
        /// </summary>
        private void Scan3D()
        {

            long numberOfTraces = loader.GetNumberOfTraces();
            AddLine("Number of traces", numberOfTraces);

            Survey3DPoint[] points = new Survey3DPoint[numberOfTraces];

            for (long t = 0; t < numberOfTraces; t++)
            {
                byte[] tracearray = loader.GetTrace(t);


                //SEGY SPECIFIC HARD CODING

                int txn = loader.ReadFieldFromHeader(tracearray, ByteLocationXCoord, 4);
                int tyn = loader.ReadFieldFromHeader(tracearray, ByteLocationYCoord, 4);

                double txd = Convert.ToDouble(txn);
                double tyd = Convert.ToDouble(tyn);

                // Same coordinate scaling rules as the 2D scan: a negative header scalar divides,
                // a value above 1 multiplies, and 0 or 1 leave coordinates as read.
                if (OverrideCoordinateScalar == false)
                {
                    int coordinateScalarInt = loader.ReadFieldFromHeader(tracearray, TraceHeaderFields.CoordinateScalar.ByteLocation, (int)TraceHeaderFields.CoordinateScalar.FieldWidth);

                    //From the SEGY standard: 71-72	scaleCoordinates 	int 	Scale factor for (73-88), see below
                    //• If positive, scalar is used as a multiplier 
                    //• If negative, scalar is used as a divisor 
                    //• A value of zero is treated as a scalar value of 1


                    if (coordinateScalarInt < 0)
                    {
                        txd = txd / Math.Abs(coordinateScalarInt);
                        tyd = tyd / Math.Abs(coordinateScalarInt);

                    }
                    if (coordinateScalarInt > 1)
                    {
                        txd = txd * coordinateScalarInt;
                        tyd = tyd * coordinateScalarInt;
                    }
                }


                double tx;
                double ty;

                tx = txd;
                ty = tyd;



                if (OverrideCoordinateScalar)
                {
                    //Just assume cordinates have been provided with the correct scaling
                    tx = tx * CoordinateScalar;
                    ty = ty * CoordinateScalar;
                }

                // Inline and crossline are read as 4-byte fields at the configurable offsets.
                int inline = loader.ReadFieldFromHeader(tracearray, ByteLocationInline, 4);
                //Crossline
                int crossline = loader.ReadFieldFromHeader(tracearray, ByteLocationCrossline, 4);

                var p = new Survey3DPoint() { trace = t, inline = inline, crossline = crossline, x = tx, y = ty };
                points[t] = p;

            }


            AddSection("Coordinates of first and last navigation points");
            this.xstart = points[0].x;
            this.ystart = points[0].y;
            this.xstop = points[numberOfTraces - 1].x;
            this.ystop = points[numberOfTraces - 1].y;

            AddSection("Data for first and last trace");
            AddLine("XFirst", xstart);
            AddLine("YFirst", ystart);
            AddLine("XLast", xstop);
            AddLine("YLast", ystop);
            AddLine("First trace inline", points[0].inline);
            AddLine("First trace crossline", points[0].crossline);
            AddLine("Last trace inline", points[numberOfTraces - 1].inline);
            AddLine("Last trace crossline", points[numberOfTraces - 1].crossline);

            // Select xcoord from points
            double[] xcoordsr = points.Select(p => p.x).ToArray();
            double[] ycoordsr = points.Select(p => p.y).ToArray();



            this.xmin = MathNet.Numerics.Statistics.ArrayStatistics.Minimum(xcoordsr);
            this.xmax = MathNet.Numerics.Statistics.ArrayStatistics.Maximum(xcoordsr);
            this.ymin = MathNet.Numerics.Statistics.ArrayStatistics.Minimum(ycoordsr);
            this.ymax = MathNet.Numerics.Statistics.ArrayStatistics.Maximum(ycoordsr);

            AddSection("Navigation Extent");
            AddLine("XMin", XMin);
            AddLine("YMin", YMin);
            AddLine("XMax", XMax);
            AddLine("YMax", YMax);

            int[] inlines = points.Select(p => p.inline).ToArray();
            int[] crosslines = points.Select(p => p.crossline).ToArray();

            // The range ends are reported only from these locals.
            int minInline = inlines.Min();
            int maxInline = inlines.Max();
            int minCrossline = crosslines.Min();
            int maxCrossline = crosslines.Max();

            AddSection("Inline crossline extent");
            AddLine("Inline Min", minInline);
            AddLine("Inline Max", maxInline);
            AddLine("Crossline Min", minCrossline);
            AddLine("Crossline Max", maxCrossline);

            // Counts distinct values present, not max − min + 1; e.g. inlines 10, 10, 12 give 2
            // inlines with range 10–12.
            int[] inlinesDistinct = inlines.Distinct().ToArray();
            int[] crosslinesDistinct = crosslines.Distinct().ToArray();
            int numberOfInlines = inlinesDistinct.Length;
            int numberOfCrosslines = crosslinesDistinct.Length;

            AddLine("Number of inlines", numberOfInlines);
            AddLine("Number of crosslines", numberOfCrosslines);


          

            AddLine(" # Scan finished at ", DateTime.Now.ToString());

        }

        private void Scan2D(double[] xcoords, double[] ycoords)
        {


        }

        /// <summary>
        /// Returns the text built by the last scan; before any scan it is empty, because the
        /// constructor creates an empty builder.
        /// </summary>
        public string GetReport()
        {


            return sb.ToString();
        }

        /// <summary>
        /// Section headers are prefixed with "# " to set them apart from value lines.
        /// </summary>
        private void AddSection(string label)
        {
            sb.AppendLine($"# {label}");
        }

        private void AddLine(string label)
        {
            sb.AppendLine(label);
        }

        private void AddLine(string label, string value)
        {
            sb.AppendLine($"{label} : {value}");
        }

        /// <summary>
        /// Integer and long values also land here through implicit conversion to double, and are
        /// formatted with the current culture.
        /// </summary>
        private void AddLine(string label, double value)
        {
            sb.AppendLine($"{label} : {value}");
        }

        /// <summary>
        /// Same walk as `CalculateInterpointDistances` but returns bare distances. The result has
        /// one fewer entry than the input; a single point gives an empty array, and both arrays
        /// must be the same length.
        /// </summary>
        public static double[] CalculateInterpointDistances2(double[] xcoords, double[] ycoords)
        {
            long arraylength = xcoords.Length;
            double[] distances = new double[arraylength - 1];

            // Two small buffers are reused for every pair instead of allocating per point.
            double[] pointa = new double[2];
            double[] pointb = new double[2];

            for (long i = 1; i < arraylength; i++)
            {
                double x1 = xcoords[i - 1];
                double y1 = ycoords[i - 1];

                pointa[0] = x1;
                pointa[1] = y1;

                double x2 = xcoords[i];
                double y2 = ycoords[i];

                pointb[0] = x2;
                pointb[1] = y2;

                // Math.NET Euclidean distance, e.g. (0,0) to (3,4) gives 5.
                double distance = Distance.Euclidean(pointa, pointb);
                distances[i - 1] = distance;

            }

            return distances;
        }

        /// <summary>
        /// Builds one `ZScore` per neighbouring pair with its 0-based trace indices and distance.
        /// `zScore` keeps its default until `InterpointDistanceZScoresAbs` fills it.
        /// </summary>
        public static ZScore[] CalculateInterpointDistances(double[] xcoords, double[] ycoords)
        {
            long arraylength = xcoords.Length;
            ZScore[] distances = new ZScore[arraylength - 1];

            double[] pointa = new double[2];
            double[] pointb = new double[2];

            for (long i = 1; i < arraylength; i++)
            {

                long index1 = i - 1;
                long index2 = i;


                double x1 = xcoords[i - 1];
                double y1 = ycoords[i - 1];

                pointa[0] = x1;
                pointa[1] = y1;

                double x2 = xcoords[i];
                double y2 = ycoords[i];

                pointb[0] = x2;
                pointb[1] = y2;

                double distance = Distance.Euclidean(pointa, pointb);

                var zscore = new ZScore() { traceIndex1 = index1, traceIndex2 = index2, euclidDistance = distance };


                distances[i - 1] = zscore;

            }

            return distances;
        }

        /// <summary>
        /// Writes the absolute Z-score into each element of the given array. If every distance is
        /// equal, stddev is 0 and each result is 0/0, which is NaN in floating-point arithmetic.
        /// </summary>
        public static void InterpointDistanceZScoresAbs(ZScore[] deltas, double mean, double stddev)
        {
            long number_of_traces = deltas.Length;

            for (long i = 0; i < number_of_traces; i++)
            {
                var distance = deltas[i].euclidDistance;
                var delta = distance - mean;
                deltas[i].zScore = Math.Abs(delta / stddev);


            }
        }
    }
}
