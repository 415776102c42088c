/// <summary>
/// Writes an interpretation's geometry (a point, a multipoint's points or a polyline's vertices) as
/// fixed-width text rows, optionally enriched with positions taken from a seismic line.
/// exportInterpretationFile picks the number culture and opens the file. exportInterpretation turns
/// the first part of the seismic line into a PolyLineSearchTree, plus per-vertex along-line
/// distances, CMP numbers and shot point numbers. exportPoint then looks up each interpretation
/// point's nearest position on that line and formats one row. GetHeader builds a matching column
/// header for the same format names, but the export path never calls it, so a caller that wants a
/// header must write it itself.
/// </summary>
public class InterpretationUtils
{
    /// <summary>
    /// Centres s in a field of width characters, putting the odd extra space on the right; for "X"
    /// in 12, PadLeft reaches 6 characters (5 spaces plus X) and PadRight then adds 6 more. A
    /// string longer than width comes back unchanged.
    /// </summary>
    private static String Center(String s, Int32 width)
    {
        int space = (width - s.Length) / 2 + s.Length;
        return s.PadLeft(space).PadRight(width);
    }

    /// <summary>
    /// The column widths here match those exportPoint pads to: 30 for the name column, 12 for X and
    /// Y, 9 for Z and Along, and 5 for CDP and SP. An unrecognised format gives an empty string,
    /// just as exportPoint writes nothing for such a format.
    /// </summary>
    public static String GetHeader(String format)
    {
        String lineName = "LineName".PadRight(30);
        String x = Center("X", 12);
        String y = Center("Y", 12);
        String z = Center("Z", 9);
        String alongLineDistance = Center("Along", 9);
        String cdp = Center("CDP", 5);
        String shotPoint = Center("SP", 5);
        String traceIndex = Center("TraceIndex", 10);

        if (format == "ASCII_XYZ") {
            return $"{x}  {y}  {z}";
        }
        else if (format == "ASCII_INTNAME_XYZ_ALONG") {
            return $"{lineName}  {x}  {y}  {z}  {alongLineDistance} ";
        }
        else if (format == "ASCII_INTNAME_XYZ_CDP_SP_ALONG") {
            return $"{lineName}  {x}  {y}  {z}  {cdp}  {shotPoint}  {alongLineDistance} ";
        }
        else if (format == "ASCII_INTNAME_XYZ_CDP_SP_ALONG_IDX") {
            return $"{lineName}  {x}  {y}  {z}  {cdp}  {shotPoint}  {alongLineDistance}  {traceIndex}";
        }
        else {
            return "";
        }
    }

    /// <summary>
    /// The name column is filled from interpName. Coordinates are written with three decimals in
    /// culture.
    /// </summary>
    private static void exportPoint(System.IO.StreamWriter writer, System.Globalization.CultureInfo culture,
                                    String format, Boolean flipZ, Vector3D point, PolyLineSearchTree? plst,
                                    String lineName, String interpName, 
                                    double[] alongDistances, int[] shotPoints, int[] CMP)
    {
        // The flip happens before formatting, so only the written value changes, not point itself.
        var z = flipZ ? -point.z : point.z;
        String xstr = point.x.ToString("F3", culture);
        if (xstr.Length < 12) { xstr = xstr.PadLeft(12); }

        String ystr = point.y.ToString("F3", culture);
        if (ystr.Length < 12) { ystr = ystr.PadLeft(12); }

        String zstr = z.ToString("F3", culture);
        if (zstr.Length < 9) { zstr = zstr.PadLeft(9); }

        String along = "";
        String cdp = "";
        String shotPoint = "";
        String traceIdx = "";

        // Without a search tree, the along, CDP, SP and index fields stay empty and are written as
        // blanks of their column width.
        if (plst != null) {
            var nearestPoint = plst.getNearestPoint(point.XY());
            var result = nearestPoint.Value;
            Vector3D p = result.Item1;
            // Segments built in exportInterpretation carry the vertex index in z, and
            // nearestPoint2D interpolates z, so this z is a fractional vertex position that the
            // cast truncates to the segment's start vertex. Example: a point nearest to 30% of the
            // way along segment 4 gives z 4.3 and idx 4, so along is alongDistances[4], the
            // distance to vertex 4 rather than to the projected point. A point beyond a segment's
            // end takes that end's index.
            var idx = (long)p.z;

            along = alongDistances[idx].ToString("F3", culture);
            // Empty arrays, as left when the line has no VDS URL, leave the column blank instead
            // of being indexed.
            shotPoint = (shotPoints.Length > 0) ? shotPoints[idx].ToString("D", culture) : "";
            cdp = (CMP.Length > 0) ? CMP[idx].ToString("D", culture) : "";
            traceIdx = idx.ToString();
        }

        // PadLeft only widens, so a value longer than its column pushes the following columns
        // right instead of being cut.
        if (along.Length < 9) { along = along.PadLeft(9); }
        if (shotPoint.Length < 5) { shotPoint = shotPoint.PadLeft(5); }
        if (cdp.Length < 5) { cdp = cdp.PadLeft(5); }
        if (traceIdx.Length < 6) { traceIdx = traceIdx.PadLeft(6); }
        if (interpName.Length < 30) { interpName = interpName.PadRight(30);}   

        // Each format adds columns to the one before it; the two formats ending in ALONG write a
        // trailing space, as their headers do.
        if (format == "ASCII_XYZ") { 
             writer.WriteLine($"{xstr}  {ystr}  {zstr}");
        }
        else if (format == "ASCII_INTNAME_XYZ_ALONG") {
             writer.WriteLine($"{interpName}  {xstr}  {ystr}  {zstr}  {along} ");
        }
        else if (format == "ASCII_INTNAME_XYZ_CDP_SP_ALONG") {
             writer.WriteLine($"{interpName}  {xstr}  {ystr}  {zstr}  {cdp}  {shotPoint}  {along} ");
        }
        else if (format == "ASCII_INTNAME_XYZ_CDP_SP_ALONG_IDX") {
             writer.WriteLine($"{interpName}  {xstr}  {ystr}  {zstr}  {cdp}  {shotPoint}  {along}  {traceIdx}");
        }
   }

    /// <summary>
    /// Goes through the elements of the interpretation and writes to file
    /// </summary>
    /// <param name="writer">The stream writer</param>
    /// <param name="culture">A culture for the coordinates format</param>
    /// <param name="format">The output format</param>
    /// <param name="flipZ">If true, the sign of the Z coord is flipped</param>
    /// <param name="interpretation">The interpretation (surface, fault or zone)</param>
    /// <param name="interpretationName">The name of the interpretation</param>
    /// <param name="seismicLine">A seismic linefeature</param>
    /// <param name="seismicLineName">The name of the seismic line</param>
    public static void exportInterpretation(System.IO.StreamWriter writer,
                                            System.Globalization.CultureInfo culture,
                                            String format,
                                            Boolean flipZ,
                                            ArcGIS.Core.Data.Feature interpretation,
                                            String interpretationName,
                                            ArcGIS.Core.Data.Feature? seismicLine,
                                            String seismicLineName)
    {
        // These defaults apply when there is no usable seismic line: no search tree and empty
        // arrays, which exportPoint turns into blank columns.
        PolyLineSearchTree? plst = null;
        int[] shotPoints = []; 
        int[] CMP = [];
        double[] alongDistances = [];

        if (seismicLine != null) {
            var shape = seismicLine.GetShape();
            if (shape is ArcGIS.Core.Geometry.Polyline pl) {
                // The arrays are sized from the first part of the polyline, the only part whose
                // segments are walked below.
                var firstPart = pl.Parts.First();
                var lineSegments = new LineSegment3D[firstPart.Count];
                // There is one entry per vertex, holding the cumulative length from the first
                // vertex; segments of length 10 and 5 give {0, 10, 15}.
                alongDistances = new double[firstPart.Count + 1];
                alongDistances[0] = 0;


                int i = 0;
                foreach (var part in firstPart) {
                    var d = part.Length;
                    alongDistances[i + 1] = alongDistances[i] + d;

                    // z carries the vertex index instead of a height, so after the tree reorders
                    // the segments a nearest point still maps back to its vertex; exportPoint
                    // relies on this.
                    Vector3D start = new Vector3D(part.StartPoint.X, part.StartPoint.Y, i);
                    Vector3D stop = new Vector3D(part.EndPoint.X, part.EndPoint.Y, i + 1);
                    lineSegments[i] = new LineSegment3D(start, stop);
                    i++;
                }
                // CMP and shot point numbers are read only when the URL field holds a VDS URL;
                // otherwise both arrays stay empty.
                var url = seismicLine["URL"];
                if (url != null) {
                    var urlString = url.ToString();
                    if (Cyvelio.OpenVDSRasterReader.IsVdsUrl(urlString)) {
                        CMP = Cyvelio.SeismicLineData.getEnsembleNumbers(seismicLine.GetTable(), urlString, "OpenVDS");
                        shotPoints = Cyvelio.SeismicLineData.getSeismicShotpoints(seismicLine.GetTable(), urlString, "OpenVDS");

                    }
                }

                // The tree is built after the segment array is filled, and its constructor
                // reorders that array in place.
                plst = new PolyLineSearchTree(lineSegments, shape.SpatialReference);
            }
        }

        var iShape = interpretation.GetShape();
        // A feature with no shape writes nothing.
        if (iShape == null) { return; }
        // Only point, multipoint and polyline shapes are exported, each point with its own Z; any
        // other geometry type writes nothing.
        if (iShape.GeometryType == ArcGIS.Core.Geometry.GeometryType.Point) {
            var point = iShape as ArcGIS.Core.Geometry.MapPoint;
            Vector3D pt = new Vector3D(point.X, point.Y, point.Z);
            exportPoint(writer, culture, format, flipZ, pt, plst, seismicLineName, interpretationName,
                        alongDistances, shotPoints, CMP);
        }
        else if (iShape.GeometryType == ArcGIS.Core.Geometry.GeometryType.Multipoint) {
            var points = iShape as ArcGIS.Core.Geometry.Multipoint;
            foreach (var p in points.Points) {
                Vector3D pt = new Vector3D(p.X, p.Y, p.Z);
                exportPoint(writer, culture, format, flipZ, pt, plst, seismicLineName, interpretationName,
                            alongDistances, shotPoints, CMP);
            }
        }
        else if (iShape.GeometryType == ArcGIS.Core.Geometry.GeometryType.Polyline) {
            // Points covers the vertices of every part of the polyline, and each vertex becomes
            // its own row.
            var points = iShape as ArcGIS.Core.Geometry.Polyline;
            foreach (var p in points.Points) {
                Vector3D pt = new Vector3D(p.X, p.Y, p.Z);
                exportPoint(writer, culture, format, flipZ, pt, plst, seismicLineName, interpretationName,
                            alongDistances, shotPoints, CMP);
            }
        }
    }

    /// <summary>
    /// Export selected interpretation(s) to file
    /// </summary>
    /// <param name="outputFilePath">The destination file</param>
    /// <param name="format">The output format</param>
    /// <param name="flipZ">If true, the sign of the Z coord is flipped</param>
    /// <param name="UseLocaleCulture">If false, make sure the decimal point is an English "."</param>
    /// <param name="interpretation">The interpretation (surface, fault or zone)</param>
    /// <param name="interpretationName">The name of the interpretation being exported</param>
    /// <param name="seismicLine">A seismic linefeature</param>
    /// <param name="seismicLineName">The name of the seismic line</param>
    public static void exportInterpretationFile(String outputFilePath,
                                                String format,
                                                Boolean flipZ,
                                                Boolean UseLocaleCulture,
                                                ArcGIS.Core.Data.Feature interpretation,
                                                String interpretationName,
                                                ArcGIS.Core.Data.Feature? seismicLine,
                                                String seismicLineName)
    {
        // InvariantCulture fixes "." as the decimal separator whatever the machine settings.
        var culture = UseLocaleCulture ? System.Globalization.CultureInfo.CurrentCulture : System.Globalization.CultureInfo.InvariantCulture;

        // Append is false, so an existing file is overwritten; the output is UTF-8 and holds data
        // rows only, with no header. The using block closes the file even if the export throws.
        using (System.IO.StreamWriter writer = new System.IO.StreamWriter(outputFilePath, false, System.Text.Encoding.UTF8))
        {
            exportInterpretation(writer, culture, format, flipZ, interpretation, interpretationName,
                                 seismicLine, seismicLineName);
        }
    }

}
