/*
 * Converts one SEG-Y file into a NetCDF grid with x, y and z coordinate variables and a float data
 * variable. Convert scans the file through SegyInterop to get the segment ranges and the sample
 * count, and defines the variables with metadata taken from the Meta properties. It then loads
 * each segment's traces, reads their coordinates from the header at default or overridden byte
 * locations, and writes the samples one trace at a time. Autocommit is off, so nothing is
 * committed until the final Commit, and the Meta properties must be set before Convert reads them.
 */
using ArcGIS.Core.Geometry;
using Microsoft.Research.Science.Data;
using SegyInterop;
using static Cyvelio.Segy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Cyvelio.GroundModel.Core.NetCdf
{
    /// <summary>
    /// Location of one trace-header field, parsed from a "name=offset:width" entry of the
    /// headerFields array.
    /// </summary>
    public class HeaderFieldData
    {
        public string Name;
        public int ByteLocation;
        public int FieldWidth;

        private HeaderFieldData(string name, int byteLocation, int fieldWidth)
        {
            Name = name;
            ByteLocation = byteLocation;
            FieldWidth = fieldWidth;
        }

        /*
         * Converts file information from json into a HeaderFieldData class
         * Input: a formatted string with format "<name>=<int offset location>:<int width>"
         * Output: HeaderFieldData object containing information parsed from string
         */
        public static HeaderFieldData FromString(string input)
        {
            // Both '=' and ':' split, so a name that contains either gives the wrong part count
            // and throws. Coordinate fields carry a fourth part, their format
            // ("ensemblexcoordinate=181:4:Integer", as Cyvelio.HeaderFieldData writes them).
            string[] parts = input.Split(new char[] { '=', ':' });
            // Four parts are accepted, but the fourth is dropped: only the name, offset and width
            // are kept.
            if (parts.Length != 3 && parts.Length != 4)
            {
                throw new FormatException("Input string is not in the correct format.");
            }
            // The name keeps its case; Convert matches it case-insensitively.
            string name = parts[0];
            
            // A non-integer offset such as "abc" throws instead of falling back to a default; the
            // width is checked the same way.
            if (!int.TryParse(parts[1], out int headerOffset)) {
                throw new FormatException("HeaderOffset is not a valid integer.");
            }

            if (!int.TryParse(parts[2], out int headerWidth)) {
                throw new FormatException("HeaderWidth is not a valid integer.");
            }
            return new HeaderFieldData(name, headerOffset, headerWidth);
        }
    }

    public class SegyToNetCdf
    {
        private readonly string _segyFile;
        private readonly string _segyConnection;
        private readonly bool _littleEndian;
        private readonly string _netCdfFile;
        private readonly string _primaryKey;

        /// <summary>
        /// Convert fills in defaults for a null Title, Institution or Comment; the constructor sets
        /// Source and History.
        /// </summary>
        public NetCdfGlobalMeta GlobalMeta { get; set; }= new();
        /// <summary>
        /// Convert copies only LongName and StandardName from the X and Y metadata; the units
        /// attribute comes from the spatial reference instead.
        /// </summary>
        public NetCdfVariableMeta XMeta { get; set; }= new()
        {
            LongName = "X Coordinate",
            StandardName = "projection_x_coordinate",
            Units = "m"
        };
        public NetCdfVariableMeta YMeta { get; set; }= new()
        {
            LongName = "Y Coordinate",
            StandardName = "projection_y_coordinate",
            Units = "m"
        };
        /// <summary>
        /// Empty by default, so the z attributes are null unless the caller sets them before
        /// Convert.
        /// </summary>
        public NetCdfVariableMeta ZMeta { get; set; }= new();
        /// <summary>
        /// Only LongName and StandardName are written to the data variable.
        /// </summary>
        public NetCdfVariableMeta DataMeta { get; set; }= new();
        public SegyToNetCdf(
            string segyFile, string netCdfFile,
            string segyConnection = null, bool littleEndian = false, string primaryKey = "inlinenumber")
        {
            _segyFile = segyFile;
            _netCdfFile = netCdfFile;
            // A null or empty connection is stored as an empty string, which is then passed to
            // both the loader and the scan.
            _segyConnection = string.IsNullOrEmpty(segyConnection) ? string.Empty : segyConnection;
            _littleEndian = littleEndian;
            _primaryKey = primaryKey;

            GlobalMeta.Source = segyFile;
            // Stamped when the converter is built, not when Convert runs.
            GlobalMeta.History = $"Converted on {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}";
        }

        /// <summary>
        /// Returns false when the scan fails, when its JSON is empty or deserializes to null, or
        /// when it reports fewer than two segments. Malformed header field strings and loader
        /// errors propagate as exceptions.
        /// </summary>
        public bool Convert(SpatialReference sref, string[] headerFields = null)
        {
            SegyLoader  loader  = new SegyLoader(_segyFile, _segyConnection, _littleEndian);
            using (DataSet ds = DataSet.Open(_netCdfFile, ResourceOpenMode.Create))
            {
                // With autocommit off, variable definitions and data build up and are written
                // together by Commit at the end; an early return skips Commit.
                ds.IsAutocommitEnabled = false;

                loader.GetNumberOfTraces();

                // One file is scanned; the same headerFields array is used again later to override
                // the coordinate byte locations.
                RunningResult result = SegyInterop.Utils.ScanSegy(
                    new[] { _segyFile },
                    headerFields,
                    false,
                    0d,
                    _primaryKey,
                    _segyConnection,
                    _littleEndian);

                if (!result.isSuccess)
                {
                    return false;
                }
                // On success errorOrResult carries the scan as JSON; a malformed payload makes
                // Parse throw JsonException.
                JsonDocument jsonDoc = JsonDocument.Parse(result.errorOrResult);
                string jsonString = jsonDoc.RootElement.GetRawText();
                if (string.IsNullOrEmpty(jsonString))
                {
                    return false;
                }
                SegyScanInfo sinfo = JsonSerializer.Deserialize<SegyScanInfo>(jsonString);
                if (sinfo == null)
                {
                    return false;
                }
                // Every trace is assumed to hold at least sampleCount samples; a shorter trace
                // makes the copy loop throw IndexOutOfRangeException.
                int sampleCount = sinfo.sampleCount;
                
                #region Create Variables with Dimensions and Data
                int segmentCount = sinfo.segmentInfo.Count;
                // Zero or one segment returns false before any metadata or variable is added.
                if (segmentCount <= 1)
                {
                    return false;
                }
                ds.Metadata["title"] = GlobalMeta.Title ?? "CF-Compliant netCDF Data Converted From Segy";
                ds.Metadata["institution"] = GlobalMeta.Institution ?? "";
                ds.Metadata["source"] = GlobalMeta.Source;
                ds.Metadata["history"] = GlobalMeta.History;
                ds.Metadata["comment"] = GlobalMeta.Comment ?? "";

                var xVar = ds.AddVariable<double>("x", new[] { "x" });
                var yVar = ds.AddVariable<double>("y", new[] { "y" });
                var zVar = ds.AddVariable<double>("z", new[] { "z" });
                var varData = ds.AddVariable<float>("data", "x", "y", "z");
                varData.Metadata["long_name"] = DataMeta.LongName;
                varData.Metadata["standard_name"] = DataMeta.StandardName;
                string wkt = sref.Wkt;
                // The spatial reference is stored as WKT in the esri_pe_string attribute of the
                // data variable.
                varData.Metadata["esri_pe_string"] = wkt;

                zVar.Metadata["long_name"] = ZMeta.LongName;
                zVar.Metadata["standard_name"] = ZMeta.StandardName;
                zVar.Metadata["units"] = ZMeta.Units;
                // Declared positive up because every z value written below is zero or negative.
                zVar.Metadata["positive"] = "up";

                yVar.Metadata["units"] = sref.Unit.ToString();
                yVar.Metadata["long_name"] = YMeta.LongName;
                yVar.Metadata["standard_name"] = YMeta.StandardName;

                xVar.Metadata["units"] = sref.Unit.ToString();
                xVar.Metadata["long_name"] = XMeta.LongName;
                xVar.Metadata["standard_name"] = XMeta.StandardName;
                #endregion

                // Write binary data to NetCDF variables.
                int x = segmentCount;
                // The y dimension is sized to the longest segment, whose traceStop is inclusive;
                // shorter segments leave their extra cells unwritten.
                int y = 0;
                // segment with most traces.
                foreach (SegmentInfo segment in sinfo.segmentInfo)
                {
                    // traceStop is inclusive, so a segment from 10 to 19 holds 10 traces.
                    int segmentTraceCount = segment.traceStop - segment.traceStart + 1;
                    if (segmentTraceCount > y)
                    {
                        y = segmentTraceCount;
                    }
                }
                double[] longitudes = new double[x]; //x
                double[] latitudes = new double[y]; //y
                #region Dimension X
                // Set up header bytes
                int xByteLocation = TraceHeaderFields.EnsembleXCoordinate.ByteLocation;
                // Defaults come from TraceHeaderFields; an entry named ensemblexcoordinate or
                // ensembleycoordinate, in any case, replaces them, and the first match wins.
                int xFieldWidth = (int)TraceHeaderFields.EnsembleXCoordinate.FieldWidth;
                int yByteLocation = TraceHeaderFields.EnsembleYCoordinate.ByteLocation;
                int yFieldWidth = (int)TraceHeaderFields.EnsembleYCoordinate.FieldWidth;
                if (headerFields != null) {
                    List<HeaderFieldData> fieldDataList = new List<HeaderFieldData>(headerFields.Length);
                    // Every entry is parsed, so one malformed string throws FormatException here
                    // even when it is not a coordinate field, after the variables are already
                    // defined.
                    fieldDataList.AddRange(headerFields.Select(HeaderFieldData.FromString));
                    HeaderFieldData xFieldData = fieldDataList.FirstOrDefault(
                        h => h.Name.Equals("ensemblexcoordinate", StringComparison.OrdinalIgnoreCase));
                    if (xFieldData != null)
                    {
                        xByteLocation = xFieldData.ByteLocation;
                        xFieldWidth = xFieldData.FieldWidth;
                    }
                    HeaderFieldData yFieldData = fieldDataList.FirstOrDefault(
                        h => h.Name.Equals("ensembleycoordinate", StringComparison.OrdinalIgnoreCase));
                    if (yFieldData != null)
                    {
                        yByteLocation = yFieldData.ByteLocation;
                        yFieldWidth = yFieldData.FieldWidth;
                    }
                }
                #endregion
                for (int i = 0; i < segmentCount; i++)
                {
                    SegmentInfo segment = sinfo.segmentInfo[i];
                    // traceStop + 1 is passed so that the inclusive stop trace is covered.
                    Trace[] traces = loader.GetTraces(segment.traceStart, segment.traceStop + 1);
                    // Capped at y, the largest segment's trace count, so no index runs past the y
                    // extent.
                    for (int j = 0; j < Math.Min(traces.Length, y); j++)
                    {
                        Trace trace = traces[j];

                        // The coordinate scalar is always read from its standard location;
                        // headerFields cannot move it.
                        int scalar = loader.ReadFieldFromHeader(trace.header, TraceHeaderFields.CoordinateScalar.ByteLocation, (int)TraceHeaderFields.CoordinateScalar.FieldWidth);
                        int xCoordinateAtTrace = loader.ReadFieldFromHeader(trace.header, xByteLocation, xFieldWidth);
                        int yCoordinateAtTrace = loader.ReadFieldFromHeader(trace.header, yByteLocation, yFieldWidth);
                        double lon = SEGYFilter.ApplyScalar(xCoordinateAtTrace, scalar);
                        double lat = SEGYFilter.ApplyScalar(yCoordinateAtTrace, scalar);
                        // Index i is rewritten by each trace of segment i, so the value from the
                        // last trace remains; index j is rewritten by each segment that reaches
                        // it.
                        longitudes[i] = lat;
                        latitudes[j] = lon;

                        int[] origin = new[] { j, i, 0 };
                        // Each trace is written as a 1×1×sampleCount block at origin {j, i, 0},
                        // with one PutData call per trace.
                        float[,,] trace3D = new float[1, 1, sampleCount];
                        for (int k = 0; k < sampleCount; k++)
                        {
                            trace3D[0, 0, k] = trace.samples[k];
                        }
                        varData.PutData(origin, trace3D);
                    }
                }
                xVar.PutData(latitudes);
                yVar.PutData(longitudes);

                // With a sampleInterval of 4 the z values are 0, -4, -8 and so on, in the units of
                // the scan's sample interval.
                double[] depths = new double[sampleCount];
                for (int i = 0; i < sampleCount; i++)
                {
                    //Negative values represent depth below the surface.
                    depths[i] = -i * sinfo.sampleInterval;
                }
                zVar.PutData(depths);
                ds.Commit();
                return true;
            }
        }
    }
}
