/*
 * Scans the trace headers of a SEG-Y file through a loader and builds a plain-text report of
 * navigation statistics, keeping the main numbers in read-only properties. StartScan resets the
 * report and picks a scan from the dimension given at construction. The 2D path reads coordinates
 * and trace numbers one value per call, checks numbering steps, and ranks the spacing of adjacent
 * points by Z score. The 3D path reads all headers in one batch and reports coordinate and
 * inline/crossline extents. The public byte-location and scalar fields are read during the scan,
 * so they must be set before StartScan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MathNet.Numerics.Statistics;

namespace Cyvelio;

/// <summary>
/// A scan overwrites only the statistics it computes; anything the chosen scan path does not
/// compute keeps its earlier value.
/// </summary>
public class SEGYScannerCoordinateStats
{
	/// <summary>
	/// Each of these byte positions is read as a 4-byte value; the trace-number position is used
	/// only by the 2D scan.
	/// </summary>
	public int ByteLocationTraceIndex = Segy.TraceHeaderFields.EnsembleNumber.ByteLocation;

	public int ByteLocationXCoord = Segy.TraceHeaderFields.EnsembleXCoordinate.ByteLocation;

	public int ByteLocationYCoord = Segy.TraceHeaderFields.EnsembleYCoordinate.ByteLocation;

	/// <summary>
	/// When true, every raw coordinate is multiplied by CoordinateScalar and the per-trace scalar
	/// in the header is not read.
	/// </summary>
	public bool OverrideCoordinateScalar;

	public double CoordinateScalar = 1;

	public int ByteLocationInline = Segy.TraceHeaderFields.Inline.ByteLocation;

	public int ByteLocationCrossline = Segy.TraceHeaderFields.Crossline.ByteLocation;

	private readonly CyvelioOpenVdsToolsManaged.SegyLoader loader;

	/// <summary>
	/// Replaced at the start of each scan, so GetReport returns only the latest scan's text.
	/// </summary>
	private StringBuilder sb;

	private double xstart;

	private double ystart;

	private double xstop;

	private double ystop;

	private double xmin;

	private double xmax;

	private double ymin;

	private double ymax;

	private readonly SEGYReader.Dimension dimension;

	private double nav_interpoint_distance_min;

	private double nav_interpoint_distance_max;

	private double nav_interpoint_distance_mean;

	private double nav_interpoint_distance_stddev;

	private int inlineMin;

	private int inlineMax;

	private int crossLineMin;

	private int crossLineMax;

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
	/// Filled only by the 2D scan, with at most ten adjacent-pair entries; the 3D scan leaves it as
	/// it was.
	/// </summary>
	public ZScore[] HighZScoreTraces;

	public int InlineMin => inlineMin;

	public int InlineMax => inlineMax;

	public int CrossLineMin => crossLineMin;

	public int CrossLineMmax => crossLineMax;

	public SEGYScannerCoordinateStats(CyvelioOpenVdsToolsManaged.SegyLoader segyLoader, SEGYReader.Dimension d)
	{
		loader = segyLoader;
		dimension = d;
		sb = new StringBuilder();
	}

	/// <summary>
	/// Only D2 and D3 start a scan; any other dimension leaves the report holding just the start
	/// line.
	/// </summary>
	public void StartScan()
	{
		sb = new StringBuilder();
		AddLine("# Scan started at ", DateTime.Now.ToString());
		if (dimension == SEGYReader.Dimension.D2)
		{
			Scan2D();
		}
		if (dimension == SEGYReader.Dimension.D3)
		{
			Scan3D();
		}
	}

	private void Scan2D()
	{
		SEGYLoaderHelper helper = new SEGYLoaderHelper(loader);
		// Arrays are indexed by 0-based trace position, and each header value costs a separate
		// helper call.
		long traceCount = helper.NumberOfTraces();
		AddLine("Number of traces", traceCount);
		long[] traceNumbers = new long[traceCount];
		double[] xcoords = new double[traceCount];
		double[] ycoords = new double[traceCount];
		int byteLocationTraceIndex = ByteLocationTraceIndex;
		long zeroXCount = 0L;
		long zeroYCount = 0L;
		if (OverrideCoordinateScalar)
		{
			AddLine("Using coordinate scalar", CoordinateScalar);
		}
		for (long trace = 0L; trace < traceCount; trace++)
		{
			int traceNumber = helper.GetTraceHeaderValue(trace, byteLocationTraceIndex, 4);
			traceNumbers[trace] = traceNumber;
			int rawX = helper.GetTraceHeaderValue(trace, ByteLocationXCoord, 4);
			int rawY = helper.GetTraceHeaderValue(trace, ByteLocationYCoord, 4);
			double x = Convert.ToDouble(rawX);
			double y = Convert.ToDouble(rawY);
			// Negative scalars divide, scalars above 1 multiply, and 0 or 1 leave the value
			// unchanged: raw 123456 with scalar -100 gives 1234.56, with scalar 10 gives 1234560.
			if (!OverrideCoordinateScalar)
			{
				int scalar = helper.GetTraceHeaderValue(trace, Segy.TraceHeaderFields.CoordinateScalar.ByteLocation, (int)Segy.TraceHeaderFields.CoordinateScalar.FieldWidth);
				if (scalar < 0)
				{
					x /= (double)Math.Abs(scalar);
					y /= (double)Math.Abs(scalar);
				}
				if (scalar > 1)
				{
					x *= (double)scalar;
					y *= (double)scalar;
				}
			}
			else
			{
				x *= CoordinateScalar;
				y *= CoordinateScalar;
			}
			xcoords[trace] = x;
			ycoords[trace] = y;
			// Exact-zero counts; scaling keeps a raw zero at zero, so these count traces whose
			// header holds zero for that coordinate.
			if (x == 0.0)
			{
				zeroXCount++;
			}
			if (y == 0.0)
			{
				zeroYCount++;
			}
		}
		AddSection("Coordinates of first and last traces");
		// These reads and the last-index arithmetic need at least one trace, and the pair arrays
		// below need at least two.
		xstart = xcoords[0];
		ystart = ycoords[0];
		xstop = xcoords[traceCount - 1];
		ystop = ycoords[traceCount - 1];
		AddLine("XFirst", xstart);
		AddLine("YFirst", ystart);
		AddLine("XLast", xstop);
		AddLine("YLast", ystop);
		xmin = xcoords.Minimum();
		xmax = xcoords.Maximum();
		ymin = ycoords.Minimum();
		ymax = ycoords.Maximum();
		AddSection("Navigation Extent");
		AddLine("XMin", XMin);
		AddLine("YMin", YMin);
		AddLine("XMax", XMax);
		AddLine("YMax", YMax);
		AddSection("Number of coordinates equal to 0");
		AddLine("X", zeroXCount);
		AddLine("Y", zeroYCount);
		AddSection($"Checking consecutive values for irregular trace numbering at byte position {byteLocationTraceIndex}");
		AddSection("This numbering is usually read from byte positions 1, 5, 9, 13, 17, or 21. You can set this byte position in the Coordinate Settings panel.");
		// Entry k compares traces k and k+1; trace numbers 1, 2, 3, 5 give differences 1, 1, 2.
		EnsembleNumberDistance[] numberDistances = new EnsembleNumberDistance[traceCount - 1];
		for (long trace = 0L; trace < traceCount - 1; trace++)
		{
			long number0 = traceNumbers[trace];
			long number1 = traceNumbers[trace + 1];
			long distance = number1 - number0;
			EnsembleNumberDistance ensembleNumberDistance = new EnsembleNumberDistance
			{
				trace0 = trace,
				trace1 = trace + 1,
				number0 = number0,
				number1 = number1,
				distance = distance
			};
			numberDistances[trace] = ensembleNumberDistance;
		}
		// With the numbers above this yields two groups: difference 1 holding two pairs and
		// difference 2 holding one.
		IEnumerable<IGrouping<long, EnsembleNumberDistance>> groups = numberDistances.GroupBy((EnsembleNumberDistance x) => x.distance);
		int groupCount = groups.Count();
		// Fewer than 50 distinct differences is treated as a usable numbering; otherwise the
		// per-difference report is replaced by one line.
		if (groupCount < 50)
		{
			foreach (IGrouping<long, EnsembleNumberDistance> group in groups)
			{
				long difference = group.Key;
				long pairCount = group.LongCount();
				// Small groups also list their pairs as 1-based trace numbers, so the jump from 3
				// to 5 above prints as (3, 4).
				if (pairCount < 10)
				{
					StringBuilder stringBuilder = new StringBuilder();
					foreach (EnsembleNumberDistance pair in group)
					{
						stringBuilder.Append($"({pair.trace0 + 1}, {pair.trace1 + 1})");
					}
					AddLine($"Number of trace pairs with consecutive number difference = {difference} : {pairCount}. The trace pair(s) : {stringBuilder} ");
				}
				else
				{
					AddLine($"Number of trace pairs with consecutive number difference = {difference} : {pairCount}");
				}
			}
		}
		else
		{
			AddLine($"Found {groupCount} different values for consecutive trace number differences. Byte position {ByteLocationTraceIndex} is therefore assumed not to indicate trace numbering, skipping report");
		}
		AddSection("Distances between adjacent traces");
		// Entry k holds the straight-line distance between traces k and k+1, so (0,0) followed by
		// (3,4) gives 5.
		ZScore[] zScores = CalculateInterpointDistances(xcoords, ycoords);
		double[] distances = zScores.Select((ZScore z) => z.euclidDistance).ToArray();
		nav_interpoint_distance_min = distances.Minimum();
		nav_interpoint_distance_max = distances.Maximum();
		AddLine("Minimum distance", NavigationPointsInterdistanceMin);
		AddLine("Maximum distance", NavigationPointsInterdistanceMax);
		long zScoreCount = zScores.Length;
		long duplicateCount = 0L;
		for (int i = 0; i < zScoreCount; i++)
		{
			// A distance of exactly zero means two consecutive traces share one position.
			if (zScores[i].euclidDistance == 0.0)
			{
				duplicateCount++;
			}
		}
		AddLine("Number of point pairs with duplicate coordinates", duplicateCount);
		(nav_interpoint_distance_mean, nav_interpoint_distance_stddev) = distances.MeanStandardDeviation();
		AddLine("Mean distance", nav_interpoint_distance_mean);
		AddLine("Distances standard deviation", nav_interpoint_distance_stddev);
		AddSection("The 10 adjacent trace pairs with highest navigation point distance Z score.");
		AddSection("This indicates how much the distance between the points deviates from the mean.");
		AddSection("High Z scores could mean outliers or duplicate coordinates with zero spacing.");
		// Writes |distance - mean| / stddev into each entry in place; distance 7 with mean 5 and
		// stddev 2 gives 1.
		InterpointDistanceZScoresAbs(zScores, nav_interpoint_distance_mean, nav_interpoint_distance_stddev);
		// The order comes from ZScore.CompareTo; the last ten entries of that order are taken and
		// reversed so the report starts from the end of the sort. With ten or fewer pairs, highest
		// is zScores itself and the reversal happens in place.
		Array.Sort(zScores, (ZScore z1, ZScore z2) => z1.CompareTo(z2));
		ZScore[] highest = zScores;
		if (zScores.Length > 10)
		{
			// A range on an array yields a new array, so reversing it leaves zScores unchanged.
			highest = zScores[^10..];
		}
		Array.Reverse(highest);
		HighZScoreTraces = highest;
		for (long k = 0L; k < HighZScoreTraces.Length; k++)
		{
			ZScore zScore = highest[k];
			double score = zScore.zScore;
			double euclidDistance = zScore.euclidDistance;
			// The report shows trace numbers as 1-based.
			long firstTrace = zScore.traceIndex1 + 1;
			long secondTrace = zScore.traceIndex2 + 1;
			string label = $"({firstTrace}, {secondTrace}) : Z score = {score}, distance = {euclidDistance} ";
			AddLine(label);
		}
		AddLine("# Scan finished at ", DateTime.Now.ToString());
	}

	private void Scan3D()
	{
		// Unlike the 2D path, all headers are fetched in one call and each field is decoded from
		// the header bytes held in memory.
		SEGYLoaderHelper helper = new SEGYLoaderHelper(loader);
		long traceCount = helper.NumberOfTraces();
		AddLine("Number of traces", traceCount);
		Survey3DPoint[] points = new Survey3DPoint[traceCount];
		if (OverrideCoordinateScalar)
		{
			AddLine("Using coordinate scalar", CoordinateScalar);
		}
		byte[][] traceHeaders = helper.GetTraceHeaders(0L, traceCount);
		for (long trace = 0L; trace < traceCount; trace++)
		{
			byte[] header = traceHeaders[trace];
			int rawX = helper.GetTraceHeaderValue(header, ByteLocationXCoord, 4);
			int rawY = helper.GetTraceHeaderValue(header, ByteLocationYCoord, 4);
			double x = Convert.ToDouble(rawX);
			double y = Convert.ToDouble(rawY);
			// Same scalar rule as the 2D scan: negative divides, above 1 multiplies, 0 or 1 leaves
			// the value unchanged.
			if (!OverrideCoordinateScalar)
			{
				int scalar = helper.GetTraceHeaderValue(header, Segy.TraceHeaderFields.CoordinateScalar.ByteLocation, (int)Segy.TraceHeaderFields.CoordinateScalar.FieldWidth);
				if (scalar < 0)
				{
					x /= (double)Math.Abs(scalar);
					y /= (double)Math.Abs(scalar);
				}
				if (scalar > 1)
				{
					x *= (double)scalar;
					y *= (double)scalar;
				}
			}
			else
			{
				x *= CoordinateScalar;
				y *= CoordinateScalar;
			}
			// Inline and crossline are read as 4-byte values at the configurable positions.
			int inline = helper.GetTraceHeaderValue(header, ByteLocationInline, 4);
			int crossline = helper.GetTraceHeaderValue(header, ByteLocationCrossline, 4);
			Survey3DPoint survey3DPoint = new Survey3DPoint
			{
				trace = trace,
				inline = inline,
				crossline = crossline,
				x = x,
				y = y
			};
			points[trace] = survey3DPoint;
		}
		AddSection("Coordinates of first and last navigation points");
		xstart = points[0].x;
		ystart = points[0].y;
		xstop = points[traceCount - 1].x;
		ystop = points[traceCount - 1].y;
		AddSection("Data for first and last trace");
        AddLine("XFirst", xstart);
        AddLine("YFirst", ystart);
        AddLine("XLast", xstop);
		AddLine("YLast", ystop);
		AddLine("First trace inline", points[0].inline);
		AddLine("First trace crossline", points[0].crossline);
		AddLine("Last trace inline", points[traceCount - 1].inline);
		AddLine("Last trace crossline", points[traceCount - 1].crossline);
		// Coordinates are copied into plain arrays so the same Math.NET extent functions as in the
		// 2D scan apply.
		double[] xcoords = points.Select((Survey3DPoint p) => p.x).ToArray();
		double[] ycoords = points.Select((Survey3DPoint p) => p.y).ToArray();
		xmin = xcoords.Minimum();
		xmax = xcoords.Maximum();
		ymin = ycoords.Minimum();
		ymax = ycoords.Maximum();
		AddSection("Navigation Extent");
		AddLine("XMin", XMin);
		AddLine("YMin", YMin);
		AddLine("XMax", XMax);
		AddLine("YMax", YMax);
		int[] inlines = points.Select((Survey3DPoint p) => p.inline).ToArray();
		int[] crosslines = points.Select((Survey3DPoint p) => p.crossline).ToArray();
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
		// Counts distinct values, not the span: inlines 10, 12, 14 give a count of 3 while the
		// range is 10 to 14.
		int[] distinctInlines = inlines.Distinct().ToArray();
		int[] distinctCrosslines = crosslines.Distinct().ToArray();
		int inlineCount = distinctInlines.Length;
		int crosslineCount = distinctCrosslines.Length;
		AddLine("Number of inlines", inlineCount);
		AddLine("Number of crosslines", crosslineCount);
		AddLine(" # Scan finished at ", DateTime.Now.ToString());
	}

	public string GetReport()
	{
		return sb.ToString();
	}

	/// <summary>
	/// Section headings get a "# " prefix, the same marker the start and finish lines use.
	/// </summary>
	private void AddSection(string label)
	{
		sb.AppendLine("# " + label);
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
	/// Long and int values also arrive here through implicit conversion to double, so counts are
	/// formatted like coordinates.
	/// </summary>
	private void AddLine(string label, double value)
	{
		sb.AppendLine($"{label} : {value}");
	}

	/// <summary>
	/// Returns only the distances, with index i-1 holding the distance from point i-1 to point i;
	/// ycoords must be at least as long as xcoords. The two scratch arrays are reused for every
	/// pair.
	/// </summary>
	public static double[] CalculateInterpointDistances2(double[] xcoords, double[] ycoords)
	{
		long count = xcoords.Length;
		double[] distances = new double[count - 1];
		double[] point0 = new double[2];
		double[] point1 = new double[2];
		for (long i = 1L; i < count; i++)
		{
			double x0 = xcoords[i - 1];
			double y0 = ycoords[i - 1];
			point0[0] = x0;
			point0[1] = y0;
			double x1 = xcoords[i];
			double y1 = ycoords[i];
			point1[0] = x1;
			point1[1] = y1;
			double distance = MathNet.Numerics.Distance.Euclidean(point0, point1);
			distances[i - 1] = distance;
		}
		return distances;
	}

	/// <summary>
	/// Same pairing as CalculateInterpointDistances2, but each distance is wrapped with its two
	/// 0-based trace indices, and zScore is left for InterpointDistanceZScoresAbs to fill.
	/// </summary>
	public static ZScore[] CalculateInterpointDistances(double[] xcoords, double[] ycoords)
	{
		long count = xcoords.Length;
		ZScore[] scores = new ZScore[count - 1];
		double[] point0 = new double[2];
		double[] point1 = new double[2];
		for (long i = 1L; i < count; i++)
		{
			long traceIndex = i - 1;
			long traceIndex2 = i;
			double x0 = xcoords[i - 1];
			double y0 = ycoords[i - 1];
			point0[0] = x0;
			point0[1] = y0;
			double x1 = xcoords[i];
			double y1 = ycoords[i];
			point1[0] = x1;
			point1[1] = y1;
			double euclideanDistance = MathNet.Numerics.Distance.Euclidean(point0, point1);
			scores[i - 1] = new ZScore
			{
				traceIndex1 = traceIndex,
				traceIndex2 = traceIndex2,
				euclidDistance = euclideanDistance
			};
		}
		return scores;
	}

	/// <summary>
	/// Mutates the given array instead of returning a new one; the absolute value makes points
	/// closer than the mean and points farther from it rank alike.
	/// </summary>
	public static void InterpointDistanceZScoresAbs(ZScore[] deltas, double mean, double stddev)
	{
		long count = deltas.Length;
		for (long i = 0L; i < count; i++)
		{
			double euclidDistance = deltas[i].euclidDistance;
			double deviation = euclidDistance - mean;
			deltas[i].zScore = Math.Abs(deviation / stddev);
		}
	}
}
