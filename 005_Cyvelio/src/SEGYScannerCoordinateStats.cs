/*
 * Scans the traces of a SEG-Y file through an accessor and builds a plain-text report from them.
 * Each trace's X/Y coordinates are decoded either as integers adjusted by a coordinate scalar or
 * as IBM floats. For 2D data the scan also checks how the trace number steps between neighbouring
 * traces, and it ranks adjacent-trace distances by absolute Z score. For 3D data it collects
 * inline and crossline extents and runs ValidateInlineCrossline over the leading traces. Callers
 * set the public byte-location, format and scalar fields, call StartScan, then read GetReport and
 * the properties, all of which reflect the latest scan.
 */
using MathNet.Numerics;
using MathNet.Numerics.Statistics;
using static Cyvelio.Segy;

namespace Cyvelio;

/// <summary>
/// Pairs two adjacent traces with the straight-line distance between their navigation points. Once
/// InterpointDistanceZScoresAbs has run, it also holds that distance's absolute Z score, and
/// CompareTo orders by it so an ascending sort puts the largest deviations last.
/// </summary>
public struct ZScore: IComparable<ZScore>
{
    /// <summary>
    /// Zero-based index of the earlier trace of the pair; the report adds one before printing.
    /// </summary>
    public long traceIndex1;
    /// <summary>
    /// Zero-based index of the later trace, equal to traceIndex1 + 1 in arrays built by
    /// CalculateInterpointDistances.
    /// </summary>
    public long traceIndex2;
    public double euclidDistance;
    /// <summary>
    /// Zero until InterpointDistanceZScoresAbs fills it in; it is absolute, so a distance far below
    /// the mean ranks as high as one far above it.
    /// </summary>
    public double zScore;

    public int CompareTo(ZScore other)
    {
        // Equal Z scores fall back to traceIndex1, so two pairs both scoring 2.5 at indices 7 and
        // 3 sort with 3 before 7.
        var	result = this.zScore.CompareTo(other.zScore);
        if (result != 0)
        {
            return result;
        }
        return this.traceIndex1.CompareTo(other.traceIndex1);
    }

}

/// <summary>
/// Carries the outcome of ValidateInlineCrossline: each flag is set together with its matching
/// entry, and Report holds the text rendering of those entries.
/// </summary>
public class InlineCrosslineValidationResult
{
    public List<InlineCrosslineValidationEntry> Entries = [];
    public bool AllCrosslinesIdentical;
    public bool AllInlinesIdentical;
    public string Report = string.Empty;
    public bool CrosslineNeverIncrementsWithinInline;
    public bool InlineChangesEveryTrace;
    public bool CrosslineDecrementsWithinInline;

    /// <summary>
    /// Info entries count toward neither property, so a result holding only Info entries reports no
    /// errors and no warnings.
    /// </summary>
    public bool HasErrors => Entries.Any(e => e.Severity == ValidationSeverity.Error);
    public bool HasWarnings => Entries.Any(e => e.Severity == ValidationSeverity.Warning);
}

/// <summary>
/// Holds one scan's settings, results and report text: settings are public fields read while
/// StartScan runs, and results are exposed read-only.
/// </summary>
public class SEGYScannerCoordinateStats
{
    private Segy.Dimension dimension;

    /// <summary>
    /// Supplies the trace count and header bytes; every read in both scans goes through it.
    /// </summary>
    private Cyvelio.SeismicDataAccessor.ISeismicDataAccessor _accessor;
    /// <summary>
    /// Report body; it is replaced at the start of each scan, so GetReport returns only the latest
    /// scan's text.
    /// </summary>
    private System.Text.StringBuilder sb;
    private double xstart;
    private double ystart;
    private double xstop;
    private double ystop;
    private double xmin;
    private double xmax;
    private double ymin;
    private double ymax;
    private double nav_interpoint_distance_min;
    private double nav_interpoint_distance_max;
    private double nav_interpoint_distance_mean;
    private double nav_interpoint_distance_stddev;
    /// <summary>
    /// Written only by Scan2D: up to ten adjacent pairs with the highest Z scores, highest first.
    /// Scan3D leaves it unchanged.
    /// </summary>
    public ZScore[]? HighZScoreTraces;
    private int inlineMin;
    private int inlineMax;
    private int crossLineMin;
    private int crossLineMax;
    /// <summary>
    /// Filled by Scan3D and counted by GetReport for its banner; StartScan clears it.
    /// </summary>
    private List<InlineCrosslineValidationEntry> validationEntries = [];

    /// <summary>
    /// Null until a 3D scan completes; true only when validation produced neither errors nor
    /// warnings.
    /// </summary>
    public bool? InlineCrosslineValid { get; private set; }
    /// <summary>
    /// When true, the per-trace coordinate scalar header is ignored and integer coordinates are
    /// multiplied by CoordinateScalar instead.
    /// </summary>
    public bool OverrideCoordinateScalar = false;
    public double XStart => xstart;
    public double YStart => ystart;
    public double XStop => xstop;
    public double YStop => ystop;
    public double XMin => xmin;
    public double XMax => xmax;
    public double YMin => ymin;
    public double YMax => ymax;
    public double NavigationPointsInterdistanceMin => nav_interpoint_distance_min;
    public double NavigationPointsInterdistanceMax => nav_interpoint_distance_max;
    public (double, double) NavigationInterpointDistanceMeanStdDev => (nav_interpoint_distance_mean, nav_interpoint_distance_stddev);
    /// <summary>
    /// The four inline/crossline extents are written only by Scan3D.
    /// </summary>
    public int InlineMin => inlineMin;
    public int InlineMax => inlineMax;
    public int CrossLineMin => crossLineMin;
    public int CrossLineMmax => crossLineMax;
    /// <summary>
    /// Byte location of the 4-byte field that Scan2D reads as each trace's number.
    /// </summary>
    public int ByteLocationTraceIndex = TraceHeaderFields.EnsembleNumber.ByteLocation;
    public int ByteLocationXCoord = TraceHeaderFields.EnsembleXCoordinate.ByteLocation;
    public int ByteLocationYCoord = TraceHeaderFields.EnsembleYCoordinate.ByteLocation;
    /// <summary>
    /// A plain multiplier, used only when OverrideCoordinateScalar is set. Unlike the header
    /// scalar, its sign does not switch to division, so 0.01 turns 12345678 into 123456.78.
    /// </summary>
    public double CoordinateScalar = 1.0;

    public int ByteLocationInline = TraceHeaderFields.Inline.ByteLocation;
    public int ByteLocationCrossline = TraceHeaderFields.Crossline.ByteLocation;


    /// <summary>
    /// Any format other than IBMFloat is read as a 4-byte integer, and only Integer is then scaled;
    /// IBMFloat values are never scaled.
    /// </summary>
    public CoordinateFormat XCoordinateFormat = CoordinateFormat.Integer;

    public CoordinateFormat YCoordinateFormat = CoordinateFormat.Integer;

    /// <summary>
    /// The report builder exists from construction, so GetReport can be called before any scan and
    /// returns an empty body.
    /// </summary>
    public SEGYScannerCoordinateStats(Cyvelio.SeismicDataAccessor.ISeismicDataAccessor accessor, Segy.Dimension d)
    {
        this._accessor = accessor;
        this.dimension = d;
        sb = new System.Text.StringBuilder();
    }

    /// <summary>
    /// Set the public settings fields before calling this, since both scans read them as they go.
    /// </summary>
    public void StartScan()
    {
        // A fresh builder and cleared entries keep a repeated scan from appending to, or counting,
        // the previous one.
        sb = new System.Text.StringBuilder();
        validationEntries.Clear();
        InlineCrosslineValid = null;
        AddSection("Scan started at " + DateTime.Now.ToString());
        // A dimension that is neither 2D nor 3D yields a report holding only the start section.
        if (dimension == Segy.Dimension.Dimension2D)
        {
            Scan2D();
        }

        if (dimension == Segy.Dimension.Dimension3D)
        {
            Scan3D();
        }
    }

    /// <summary>
    /// Reads each trace's number and coordinates into parallel arrays indexed by trace. It then
    /// reports first and last points, extent, zero counts, numbering steps and adjacent distances.
    /// The first and last trace are indexed directly, so at least one trace is needed.
    /// </summary>
    private void Scan2D()
    {
        long trace_count = _accessor.NumberOfTraces();
        AddLine("Number of traces", trace_count);
        long[] traceIndexValues = new long[trace_count];
        double[] xcoords = new double[trace_count];
        double[] ycoords = new double[trace_count];

        int firstTraceEnsembleNumberCode = ByteLocationTraceIndex;
        long zeroXCoordCount = 0;
        long zeroYCoordCount = 0;

        if (OverrideCoordinateScalar)
        {
            AddLine("Using coordinate scalar", CoordinateScalar);
        }
        for (long k = 0; k < trace_count; k++)
        {
            // Kept per trace for the numbering-step analysis further down.
            int tindex = _accessor.GetTraceHeaderValue(k, firstTraceEnsembleNumberCode, 4);
            traceIndexValues[k] = tindex;
            double xcoord;
            if (XCoordinateFormat == CoordinateFormat.IBMFloat)
            {
                // IBM float values are decoded from the raw header bytes, with the header fetched
                // separately for X and for Y.
                var trace_header = _accessor.GetTraceHeader(k);
                xcoord = _accessor.ReadFloatFieldFromHeader(trace_header, ByteLocationXCoord, 4, true);
            }
            else
            {
                xcoord = Convert.ToDouble(_accessor.GetTraceHeaderValue(k, ByteLocationXCoord, 4));
            }
            double ycoord;
            if (YCoordinateFormat == CoordinateFormat.IBMFloat)
            {
                var trace_header = _accessor.GetTraceHeader(k);
                ycoord = _accessor.ReadFloatFieldFromHeader(trace_header, ByteLocationYCoord, 4, true);
            }
            else
            {
                ycoord = Convert.ToDouble(_accessor.GetTraceHeaderValue(k, ByteLocationYCoord, 4));
            }

            // The scalar is read only when at least one axis is Integer, and the inner checks
            // apply it per axis, so an IBMFloat axis stays as decoded.
            if ((XCoordinateFormat == CoordinateFormat.Integer) || (YCoordinateFormat == CoordinateFormat.Integer))
            {
                if (OverrideCoordinateScalar == false)
                {
                    var scalar = _accessor.GetTraceHeaderValue(k, TraceHeaderFields.CoordinateScalar.ByteLocation, (int)TraceHeaderFields.CoordinateScalar.FieldWidth);
                    // A negative scalar divides by its magnitude, so -100 turns 12345678 into
                    // 123456.78. A scalar above 1 multiplies, so 10 turns 1234 into 12340. A
                    // scalar of 0 or 1 leaves the value as read.
                    if (scalar < 0)
                    {
                        if (XCoordinateFormat == CoordinateFormat.Integer) xcoord = xcoord / Math.Abs(scalar);
                        if (YCoordinateFormat == CoordinateFormat.Integer) ycoord = ycoord / Math.Abs(scalar);
                    }

                    if (scalar > 1)
                    {
                        if (XCoordinateFormat == CoordinateFormat.Integer) xcoord = xcoord * scalar;
                        if (YCoordinateFormat == CoordinateFormat.Integer) ycoord = ycoord * scalar;
                    }
                }
                else
                {
                    if (XCoordinateFormat == CoordinateFormat.Integer) xcoord = xcoord * CoordinateScalar;
                    if (YCoordinateFormat == CoordinateFormat.Integer) ycoord = ycoord * CoordinateScalar;
                }
                
            }

            xcoords[k] = xcoord;
            ycoords[k] = ycoord;

            if (xcoord == 0) zeroXCoordCount++;
            if (ycoord == 0) zeroYCoordCount++;
        }

        AddSection("Coordinates of first and last traces");
        xstart = xcoords[0];
        ystart = ycoords[0];
        xstop = xcoords[trace_count - 1];
        ystop = ycoords[trace_count - 1];
        AddLine("XFirst", xstart);
        AddLine("YFirst", ystart);
        AddLine("XLast", xstop);
        AddLine("YLast", ystop);

        // Extents cover every trace, including the zero coordinates counted below, so with
        // otherwise positive coordinates a single 0 makes XMin or YMin 0.
        xmin = ArrayStatistics.Minimum(xcoords);
        xmax = ArrayStatistics.Maximum(xcoords);
        ymin = ArrayStatistics.Minimum(ycoords);
        ymax = ArrayStatistics.Maximum(ycoords);
        AddSection("Navigation Extent");
        AddLine("XMin", XMin);
        AddLine("YMin", YMin);
        AddLine("XMax", XMax);
        AddLine("YMax", YMax);

        AddSection("Number of coordinates equal to 0");
        AddLine("X", zeroXCoordCount);
        AddLine("Y", zeroYCoordCount);

        AddSection("Ensemble Index");
        AddLine($"Checking consecutive values for irregular trace numbering at byte position (ensemble index) {firstTraceEnsembleNumberCode}");
        AddLine("This numbering is usually read from byte positions 1, 5, 9, 13, 17, or 21. You can set this byte position in the Coordinate Settings panel.");
        // One entry per neighbouring pair, so n traces give n - 1 steps; numbering 1, 2, 3, 4
        // yields a single step value of 1 with three pairs.
        EnsembleNumberDistance[] arr = new EnsembleNumberDistance[trace_count - 1];
        for (long i = 0; i < trace_count - 1; i++)
        {
            long trace0 = i;
            long trace1 = i + 1;
            long number0 = traceIndexValues[i];
            long number1 = traceIndexValues[i + 1];
            long distance1 = number1 - number0;
            EnsembleNumberDistance d = new EnsembleNumberDistance
            {
                trace0 = trace0,
                trace1 = trace1,
                number0 = number0,
                number1 = number1,
                distance = distance1
            };
            arr[i] = d;
        }
                
        // Pairs are grouped by step size. Fifty or more distinct steps is taken to mean the byte
        // location holds no numbering, and the detailed listing is skipped.
        var lookup = arr.GroupBy(x => x.distance);

        var num_different_values = lookup.Count();
        if (num_different_values < 50)
        {
            foreach (var group in lookup)
            {
                long distance_value = group.Key;
                long num_diffs = group.LongCount();
                // Steps seen in fewer than 10 pairs list those pairs with one-based trace numbers
                // so the jumps can be located; common steps print only their count.
                if (num_diffs < 10)
                {
                    var str = new System.Text.StringBuilder();
                    foreach (var q in group)
                    {
                        str.Append($"({q.trace0 + 1}, {q.trace1 + 1})");
                    }
                    AddLine($"Number of trace pairs with consecutive number difference = {distance_value} : {num_diffs}. The trace pair(s) : {str.ToString()} ");
                }
                else
                {
                    AddLine($"Number of trace pairs with consecutive number difference = {distance_value} : {num_diffs}");
                }
            }
        }
        else
        {
            AddLine($"Found {num_different_values} different values for consecutive trace number differences. Byte position {ByteLocationTraceIndex} is therefore assumed not to indicate trace numbering, skipping report");
        }
            
        AddSection("Distances between adjacent traces");
        // Distances are between trace k and k + 1 in file order, not in order of trace number.
        ZScore[] navigationPointInterpointDistances = CalculateInterpointDistances(xcoords, ycoords);
        var distances = navigationPointInterpointDistances.Select(z => z.euclidDistance).ToArray();

        nav_interpoint_distance_min = ArrayStatistics.Minimum(distances);
        nav_interpoint_distance_max = ArrayStatistics.Maximum(distances);
       
        AddLine("Minimum distance", NavigationPointsInterdistanceMin);
        AddLine("Maximum distance", NavigationPointsInterdistanceMax);

        // A zero distance means two consecutive traces share identical coordinates.
        long num_pairs_with_distance_zero = 0;
        var num_pairs = navigationPointInterpointDistances.Length;
        for (int i = 0; i < num_pairs; i++)
        {
            if (navigationPointInterpointDistances[i].euclidDistance == 0)
            {
                num_pairs_with_distance_zero++;
            }
        }

        AddLine("Number of point pairs with duplicate coordinates", num_pairs_with_distance_zero);
        (double, double) mean_std = ArrayStatistics.MeanStandardDeviation(distances);
        nav_interpoint_distance_mean = mean_std.Item1;
        nav_interpoint_distance_stddev = mean_std.Item2;
        AddLine("Mean distance", nav_interpoint_distance_mean);
        AddLine("Distances standard deviation", nav_interpoint_distance_stddev);

        AddLine("The 10 adjacent trace pairs with highest navigation point distance Z score.");
        AddLine("This indicates how much the distance between the points deviates from the mean.");
        AddLine("High Z scores could mean outliers or duplicate coordinates with zero spacing.");
        InterpointDistanceZScoresAbs(navigationPointInterpointDistances, nav_interpoint_distance_mean, nav_interpoint_distance_stddev);
        // Sorting ascending by Z score leaves the highest scores at the end of the array.
        Array.Sort(navigationPointInterpointDistances, (ZScore z1, ZScore z2) => z1.CompareTo(z2));
        var first_ten = navigationPointInterpointDistances;
        // With more than ten pairs, the last ten are sliced into a new array, so 15 pairs take
        // sorted positions 5 to 14. With ten or fewer, the whole sorted array is used and the
        // reverse below reorders it in place.
        if (navigationPointInterpointDistances.Length > 10) first_ten = navigationPointInterpointDistances[^10..];
        // Reversing puts the highest Z score first, both in the report and in HighZScoreTraces.
        Array.Reverse(first_ten);
        HighZScoreTraces = first_ten;
        for (long i = 0; i < HighZScoreTraces.Length; i++)
        {
            var item = first_ten[i];
            var z_score = item.zScore;
            var dist = item.euclidDistance;
            // Indices are zero-based internally and shown one-based, matching the numbering-step
            // listing.
            var firstTrace = item.traceIndex1 + 1;
            var secondTrace = item.traceIndex2 + 1;
            var line = $"({firstTrace}, {secondTrace}) : Z score = {z_score}, distance = {dist} ";
            AddLine(line);
        }

        AddLine("# Scan finished at ", DateTime.Now.ToString());
    }

    /// <summary>
    /// Loads all headers in one call and decodes coordinates with the same scalar rules as Scan2D,
    /// along with inline and crossline numbers. It then reports extents and counts and validates
    /// the inline/crossline byte positions on the leading traces. At least one trace is needed
    /// because the first and last points are indexed directly.
    /// </summary>
    private void Scan3D()
    {
        long trace_count = _accessor.NumberOfTraces();
        AddLine("Number of traces", trace_count);
        Survey3DPoint[] nav_points = new Survey3DPoint[trace_count];

        if (OverrideCoordinateScalar)
        {
            AddLine("Using coordinate scalar", CoordinateScalar);
        }

        // With every header in memory, each field below is decoded from the loaded bytes instead
        // of a separate read per field.
        byte[][] headers = _accessor.GetTraceHeaders(0, trace_count);
            
        for (long k = 0; k < trace_count; k++)
        {
            var header = headers[k];

            double xcoord;
            if (XCoordinateFormat == CoordinateFormat.IBMFloat)
            {
                xcoord = _accessor.ReadFloatFieldFromHeader(header, ByteLocationXCoord, 4, isIBMFloat: true);
            }
            else
            {
                xcoord = Convert.ToDouble(_accessor.GetHeaderValue(header, ByteLocationXCoord, 4));
            }
            
            double ycoord;
            if (YCoordinateFormat == CoordinateFormat.IBMFloat)
            {
                ycoord = _accessor.ReadFloatFieldFromHeader(header, ByteLocationYCoord, 4, isIBMFloat: true);
            }
            else
            {
                ycoord = Convert.ToDouble(_accessor.GetHeaderValue(header, ByteLocationYCoord, 4));
            }

            // Scaling follows the same per-axis rules as Scan2D, applied to the already loaded
            // header.
            if ((XCoordinateFormat == CoordinateFormat.Integer) || (YCoordinateFormat == CoordinateFormat.Integer))
            {
                if (OverrideCoordinateScalar == false)
                {
                    var scalar = _accessor.GetHeaderValue(header, TraceHeaderFields.CoordinateScalar.ByteLocation, (int)TraceHeaderFields.CoordinateScalar.FieldWidth);
                    if (scalar < 0)
                    {
                        if (XCoordinateFormat == CoordinateFormat.Integer)
                        {
                            xcoord = xcoord / Math.Abs(scalar);
                        }

                        if (YCoordinateFormat == CoordinateFormat.Integer)
                        {
                            ycoord = ycoord / Math.Abs(scalar);
                        }
                    }

                    if (scalar > 1)
                    {
                        if (XCoordinateFormat == CoordinateFormat.Integer)
                        {
                            xcoord = xcoord * scalar;
                        }

                        if (YCoordinateFormat == CoordinateFormat.Integer)
                        {
                            ycoord = ycoord * scalar;
                        }

                    }
                }
                else
                {
                    if (XCoordinateFormat == CoordinateFormat.Integer)
                    {
                        xcoord = xcoord * CoordinateScalar;
                    }

                    if (YCoordinateFormat == CoordinateFormat.Integer)
                    {
                        ycoord = ycoord * CoordinateScalar;
                    }
                }
            }

            // Inline and crossline are read as 4-byte integers from the configurable locations
            // that ValidateInlineCrossline then checks.
            var inline = _accessor.GetHeaderValue(header, ByteLocationInline, 4);
            var crossline = _accessor.GetHeaderValue(header, ByteLocationCrossline, 4);
            Survey3DPoint p = new Survey3DPoint() { 
                trace = k, 
                inline = inline, 
                crossline = crossline, 
                x = xcoord, 
                y = ycoord };
            nav_points[k] = p;
        }
        
        AddSection("Coordinates of first and last navigation points");
        
        xstart = nav_points[0].x;
        ystart = nav_points[0].y;
        xstop = nav_points[trace_count-1].x;
        ystop = nav_points[trace_count-1].y;
        AddSection("Data for first and last trace");
        AddLine("XFirst", xstart);
        AddLine("YFirst", ystart);
        AddLine("XLast", xstop);
        AddLine("YLast", ystop);
        AddLine("First trace inline", nav_points[0].inline);
        AddLine("First trace crossline", nav_points[0].crossline);
        AddLine("Last trace inline", nav_points[trace_count - 1].inline);
        AddLine("Last trace crossline", nav_points[trace_count - 1].crossline);
        
        var coords_x = nav_points.Select(p => p.x).ToArray();
        var coords_y = nav_points.Select(p => p.y).ToArray();
        xmin = ArrayStatistics.Minimum(coords_x);
        xmax = ArrayStatistics.Maximum(coords_x);
        ymin = ArrayStatistics.Minimum(coords_y);
        ymax = ArrayStatistics.Maximum(coords_y);
        
        AddSection("Navigation Extent");
        AddLine("XMin", XMin);
        AddLine("YMin", YMin);
        AddLine("XMax", XMax);
        AddLine("YMax", YMax);

        var inlines = nav_points.Select(p => p.inline).ToArray();
        var crosslines = nav_points.Select(p => p.crossline).ToArray();

        // These extents back the InlineMin through CrossLineMmax properties.
        int minInline = inlines.Min();
        int maxInline = inlines.Max();
        int minCrossline = crosslines.Min();
        int maxCrossline = crosslines.Max();
        inlineMin = minInline;
        inlineMax = maxInline;
        crossLineMin = minCrossline;
        crossLineMax = maxCrossline;

        AddSection("Inline crossline extent");
        AddLine("Inline Min", minInline);
        AddLine("Inline Max", maxInline);
        AddLine("Crossline Min", minCrossline);
        AddLine("Crossline Max", maxCrossline);
        // Distinct counts cover all traces, while the validation below sees only the leading ones.
        var unique_inlines = inlines.Distinct().ToArray();
        var unique_crosslines = crosslines.Distinct().ToArray();
        var num_unique_inlines = unique_inlines.Length;
        var num_unique_crosslines = unique_crosslines.Length;
        AddLine("Number of inlines", num_unique_inlines);
        AddLine("Number of crosslines", num_unique_crosslines);

        // Validation uses the first 1000 traces, or all of them if there are fewer; the range
        // slice copies them into a new array.
        var validateCount = Math.Min(1000, nav_points.Length);
        var crosslineResult = ValidateInlineCrossline(nav_points[..validateCount]);
        // Entries are kept so GetReport can count them for its banner.
        validationEntries.AddRange(crosslineResult.Entries);
        // Info entries, such as crossline decrements, do not make the result invalid.
        InlineCrosslineValid = !crosslineResult.HasErrors && !crosslineResult.HasWarnings;
        AddSection($"Inline/Crossline Byte Position Validation (first {validateCount} traces)");
        AddLine(crosslineResult.Report);
        AddLine(" # Scan finished at ", DateTime.Now.ToString());
    }

    /// <summary>
    /// Returns the report, with error/warning summary prepended if validation found issues.
    /// </summary>
    public string GetReport()
    {
        // Counts come from validation entries, which only Scan3D fills, so a 2D report carries no
        // banner.
        int errors = validationEntries.Count(e => e.Severity == ValidationSeverity.Error);
        int warnings = validationEntries.Count(e => e.Severity == ValidationSeverity.Warning);

        var header = new System.Text.StringBuilder();
        if (errors > 0 || warnings > 0)
        {
            header.AppendLine("================================================");
            if (errors > 0) header.AppendLine($"  ERRORS: {errors}");
            if (warnings > 0) header.AppendLine($"  WARNINGS: {warnings}");
            header.AppendLine("  (See details below)");
            header.AppendLine("================================================");
            header.AppendLine();
        }

        // The banner, if any, goes before the scan text; with no errors or warnings the header is
        // empty.
        return header.ToString() + sb.ToString();
    }

    /// <summary>
    /// Section titles are framed by lone "#" lines.
    /// </summary>
    private void AddSection(string label)
    {
        sb.AppendLine("#");
        sb.AppendLine($"# {label}");
        sb.AppendLine("#");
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
    /// Also serves int and long values, which convert implicitly to double.
    /// </summary>
    private void AddLine(string label, double value)
    {
        sb.AppendLine($"{label} : {value}");
    }

    /// <summary>
    /// Calculate interpoint distances between adjacent navigation point pairs
    /// </summary>
    public static double[] CalculateInterpointDistances2(double[] xcoords, double[] ycoords)
    {
        // n points give n - 1 distances, each between points i - 1 and i, so (0,0) and (3,4) give
        // 5. The two-element buffers are refilled each iteration rather than allocated per pair.
        long trace_count = xcoords.Length;
        double[] arr = new double[trace_count - 1];
        double[] point1 = new double[2];
        double[] point2 = new double[2];
        for (long i = 1; i < trace_count; i++)
        {
            double x1 = xcoords[i - 1];
            double y1 = ycoords[i - 1];
            point1[0] = x1;
            point1[1] = y1;
            double x2 = xcoords[i];
            double y2 = ycoords[i];
            point2[0] = x2;
            point2[1] = y2;
            double dist = Distance.Euclidean(point1, point2);
            arr[i - 1] = dist;
        }
        return arr;
    }

    /// <summary>
    /// Calculate interpoint distances between adjacent navigation point pairs and return
    /// them as structs @ZScore with member euclidDistance and zScore
    /// </summary>
    public static ZScore[] CalculateInterpointDistances(double[] xcoords, double[] ycoords)
    {
        // Gives the same distances as CalculateInterpointDistances2, but wrapped in ZScore entries
        // carrying the pair's indices. zScore is left at zero for InterpointDistanceZScoresAbs to
        // fill.
        long trace_count = xcoords.Length;
        ZScore[] arr = new ZScore[trace_count - 1];
        double[] point1 = new double[2];
        double[] point2 = new double[2];
        ZScore z;
        for (long i = 1; i < trace_count; i++)
        {
            var index0 = i-1;
            var index1 = i;
            double x1 = xcoords[i - 1];
            double y1 = ycoords[i - 1];
            point1[0] = x1;
            point1[1] = y1;
            double x2 = xcoords[i];
            double y2 = ycoords[i];
            point2[0] = x2;
            point2[1] = y2;
            double dist = Distance.Euclidean(point1, point2);
            z = new ZScore();
            z.traceIndex1 = index0;
            z.traceIndex2 = index1;
            z.euclidDistance = dist;
            arr[i - 1] = z;
        }
        return arr;
    }

    /// <summary>
    /// Calculate absolute Z score of euclidean distance between each navigation point pair
    /// </summary>
    public static void InterpointDistanceZScoresAbs(ZScore[] deltas, double mean, double stddev)
    {
        // Writes through the index in place, because ZScore is a struct and a foreach copy would
        // leave the elements unchanged.
        long count = deltas.Length;
        for (long i = 0; i < count; i++)   
        {
            var delta = deltas[i].euclidDistance;
            var d = (delta - mean);
            // With mean 25 and stddev 5, a distance of 40 gives 3 and a distance of 10 also gives
            // 3. With stddev 0, IEEE double division yields NaN or infinity.
            var z = d / stddev;
            deltas[i].zScore = Math.Abs(z);
        }
    }

    /// <summary>
    /// Validate that the inline and crossline byte position are correctly identified.
    /// Checks if crosslines are constant (e.g. always 0), suggesting the byte position is wrong.
    /// </summary>
    public static InlineCrosslineValidationResult ValidateInlineCrossline(Survey3DPoint[] points)
    {
        // Every flag in the result stays false unless its matching check fires.
        var result = new InlineCrosslineValidationResult();

        // Fewer than two points returns only the report text, with no entries and no flags.
        if (points.Length < 2)
        {
            result.Report = "Not enough traces for inline/crossline validation.";
            return result;
        }

        var report = new System.Text.StringBuilder();

        var inlines = points.Select(p => p.inline).ToArray();
        var crosslines = points.Select(p => p.crossline).ToArray();

        // Distinct counts drive the two identical-value checks and gate the never-increments
        // warning.
        int uniqueInlines = inlines.Distinct().Count();
        int uniqueCrosslines = crosslines.Distinct().Count();

        // Check 1: All crossline values identical (strong indicator of wrong byte position)
        if (uniqueCrosslines == 1)
        {
            result.AllCrosslinesIdentical = true;
            result.Entries.Add(new InlineCrosslineValidationEntry
            {
                Severity = ValidationSeverity.Error,
                Message = $"All crossline values are identical ({points[0].crossline}). The crossline byte position is likely reading a constant or unused header field."
            });
        }

        // Check 2: All inline values identical
        if (uniqueInlines == 1)
        {
            result.AllInlinesIdentical = true;
            result.Entries.Add(new InlineCrosslineValidationEntry
            {
                Severity = ValidationSeverity.Error,
                Message = $"All inline values are identical ({points[0].inline}). The inline byte position is likely reading a constant or unused header field."
            });
        }

        // Check 3: Analyze crossline/inline transitions
        int inlineChanges = 0;
        // Steps are counted only between traces sharing an inline: +1 or more is an increment, a
        // negative step is a decrement, and an equal crossline is neither. Inline 100 with
        // crosslines 1, 2, 3 followed by inline 101 with 1, 2, 3 gives 4 increments, 0 decrements
        // and 1 inline change.
        int crosslineSameDirChanges = 0;
        int crosslineDecrements = 0;
        int tracesInCurrentInline = 0;

        for (int i = 1; i < points.Length; i++)
        {
            if (points[i].inline == points[i - 1].inline)
            {
                // Same inline - check crossline direction
                tracesInCurrentInline++;
                var xlineDiff = points[i].crossline - points[i - 1].crossline;
                if (xlineDiff >= 1) crosslineSameDirChanges++;
                else if (xlineDiff < 0) crosslineDecrements++;
            }
            else
            {
                // Any difference in inline between consecutive traces counts, including a return
                // to an earlier inline.
                inlineChanges++;
                tracesInCurrentInline = 0;
            }
        }

        // Needing more than one inline keeps an all-identical inline, already an error, from also
        // raising this warning.
        if (uniqueInlines > 1 && crosslineSameDirChanges == 0)
        {
            result.CrosslineNeverIncrementsWithinInline = true;
            result.Entries.Add(new InlineCrosslineValidationEntry
            {
                Severity = ValidationSeverity.Warning,
                Message = "Crossline never increments within an inline. The inline and crossline byte positions may be swapped."
            });
        }

        // Check 4: Inline changes on every single trace
        if (inlineChanges == points.Length - 1 && points.Length > 2)
        {
            // Needing more than two points means a two-trace sample whose inline differs does not
            // trigger this.
            result.InlineChangesEveryTrace = true;
            result.Entries.Add(new InlineCrosslineValidationEntry
            {
                Severity = ValidationSeverity.Warning,
                Message = "Inline number changes on every trace. In a well-formed 3D, inline should stay constant across a crossline sweep. The inline and crossline byte positions may be swapped."
            });
        }

        // Check 5: Crossline decrements within the same inline
        if (crosslineDecrements > 0 && !result.CrosslineNeverIncrementsWithinInline)
        {
            // Skipped when no increments were seen, since that case is already reported as the
            // swap warning; as Info it does not affect validity.
            result.CrosslineDecrementsWithinInline = true;
            result.Entries.Add(new InlineCrosslineValidationEntry
            {
                Severity = ValidationSeverity.Info,
                Message = $"Crossline decreases between consecutive traces within an inline in {crosslineDecrements} case(s). This may indicate unsorted traces or an incorrect crossline byte position."
            });
        }

        // With no entries, the report states success and includes the inline transition count;
        // otherwise each entry is listed behind its severity prefix.
        if (result.Entries.Count == 0)
        {
            report.AppendLine("Inline/crossline byte positions look correct.");
            report.AppendLine($"Validated {points.Length} traces: {uniqueInlines} distinct inline(s), {uniqueCrosslines} distinct crossline(s), {inlineChanges} inline transition(s).");
        }
        else
        {
            foreach (var entry in result.Entries)
            {
                string prefix = entry.Severity == ValidationSeverity.Error ? "ERROR" :
                               entry.Severity == ValidationSeverity.Warning ? "WARNING" : "INFO";
                report.AppendLine($"[{prefix}] {entry.Message}");
            }
            report.AppendLine($"Validated {points.Length} traces: {uniqueInlines} distinct inline(s), {uniqueCrosslines} distinct crossline(s).");
        }

        result.Report = report.ToString();
        return result;
    }

}
