/*
 * Converts a SEG-Y volume, read from a local path or blob storage, into a netCDF file with x, y
 * and z coordinate variables and a three-dimensional float data cube. Convert first scans the file
 * to learn its segments and sample count. It sizes the grid from the segment count and the longest
 * segment, then reads each segment's traces. From each trace it takes one x and one y from the
 * headers and copies the samples into the cube, one trace at a time. HeaderFieldData parses the
 * optional header specs that go to the scan and may move where x and y are read. All writes stay
 * pending until a single Commit at the end.
 */
using ArcGIS.Core.Geometry;
using Cyvelio.GroundModel.Core.Services;
using CyvelioOpenVdsToolsManaged;
using Microsoft.Extensions.Logging;
using Microsoft.Research.Science.Data;
using Microsoft.Research.Science.Data.Imperative;
using Segy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Cyvelio.GroundModel.Core.NetCdf
{
    /// <summary>
    /// One header field spec: a name, with the byte location and width of its value inside a trace
    /// header.
    /// </summary>
    public class HeaderFieldData
    {
        public string Name;
        public int ByteLocation;
        public int FieldWidth;

        /// <summary>
        /// Private, so instances come only from FromString.
        /// </summary>
        private HeaderFieldData(string name, int byteLocation, int fieldWidth)
        {
            Name = name;
            ByteLocation = byteLocation;
            FieldWidth = fieldWidth;
        }

        /// <summary>
        /// Parses name=offset:width by splitting on both '=' and ':'. For example,
        /// EnsembleXCoordinate=181:4 gives offset 181 and width 4. Any other number of parts, or an
        /// offset or width that is not an integer, throws FormatException. The name is kept exactly
        /// as given, with no trimming.
        /// </summary>
        public static HeaderFieldData FromString(string input)
        {
            // Split the input string by the '=' and ':' delimiters
            string[] parts = input.Split(new[] { '=', ':' });

            // Check if the split result is correct
            if (parts.Length != 3)
            {
                throw new FormatException("Input string is not in the correct format.");
            }

            // Parse the parts
            string name = parts[0];
            if (!int.TryParse(parts[1], out int headerOffset))
            {
                throw new FormatException("HeaderOffset is not a valid integer.");
            }

            if (!int.TryParse(parts[2], out int headerWidth))
            {
                throw new FormatException("HeaderWidth is not a valid integer.");
            }

            // return HeaderFieldData instance
            return new HeaderFieldData(name, headerOffset, headerWidth);
        }
    }

    /// <summary>
    /// Keeps source, target and read options fixed at construction, plus editable metadata objects
    /// that Convert copies into netCDF attributes.
    /// </summary>
    public class SegyToNetCdf
    {
        /// <summary>
        /// The path to the Segy file.
        /// </summary>
        private readonly string _segyFile;

        /// <summary>
        /// The connection string to the Azure Blob Storage.
        /// </summary>
        private readonly string _segyConnection;

        /// <summary>
        /// Indicates whether the byte order is little-endian.
        /// </summary>
        private readonly bool _littleEndian;

        /// <summary>
        /// The path to the netCDF file.
        /// </summary>
        private readonly string _netCdfFile;

        /// <summary>
        /// The primary key of the primary axis.
        /// </summary>
        private readonly string _primaryKey;

        /// <summary>
        /// The global metadata for the netCDF file.
        /// </summary>
        public NetCdfGlobalMeta GlobalMeta { get; set; } = new NetCdfGlobalMeta();

        /// <summary>
        /// The metadata for the X variable.
        /// </summary>
        public NetCdfVariableMeta XMeta { get; set; } = new NetCdfVariableMeta
        {
            LongName = "X Coordinate",
            StandardName = "projection_x_coordinate",
            Units = "m"
        };

        /// <summary>
        /// The metadata for the Y variable.
        /// </summary>
        public NetCdfVariableMeta YMeta { get; set; } = new NetCdfVariableMeta
        {
            LongName = "Y Coordinate",
            StandardName = "projection_y_coordinate",
            Units = "m"
        };

        /// <summary>
        /// The metadata for the Z variable.
        /// </summary>
        public NetCdfVariableMeta ZMeta { get; set; } = new NetCdfVariableMeta();

        /// <summary>
        /// The metadata for the data variable.
        /// </summary>
        public NetCdfVariableMeta DataMeta { get; set; } = new NetCdfVariableMeta();

        /// <summary>
        /// Constructor for the SegyToNetCdf class.
        /// </summary>
        /// <param name="segyFile">The path to the segy file</param>
        /// <param name="segyConnection">The connection string for the Azure Blob Storage.</param>
        /// <param name="littleEndian">Indicates whether the byte order is little-endian.</param>
        /// <param name="netCdfFile">The path to the netCDF file.</param>
        /// <param name="primaryKey">The primary key of the primary axis.</param>
        public SegyToNetCdf(string segyFile, string netCdfFile, string segyConnection = null,
            bool littleEndian = false, string primaryKey = "inlinenumber")
        {
            _segyFile = segyFile;
            _netCdfFile = netCdfFile;
            // Null and empty connections are both stored as string.Empty, so the loader and the
            // scan always get a non-null value.
            _segyConnection = string.IsNullOrEmpty(segyConnection) ? string.Empty : segyConnection;
            _littleEndian = littleEndian;
            _primaryKey = primaryKey;

            // Update the global metadata
            GlobalMeta.Source = segyFile;
            // The history stamp records construction time in UTC, not the time Convert runs.
            GlobalMeta.History = "Converted on " + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }
        /// <summary>
        /// Returns false when the scan fails, yields no result or finds one segment or fewer;
        /// otherwise it returns true after committing. sref supplies the WKT and the x and y units,
        /// so it must not be null. A malformed header spec throws FormatException from
        /// HeaderFieldData.FromString.
        /// </summary>
        public bool Convert(SpatialReference sref, string[] headerFields = null)
        {
            var segyLoader = new SegyLoader(_segyFile, _segyConnection, _littleEndian);

            // The dataset is opened in create mode and disposed when this block exits. The early
            // returns leave without calling Commit.
            using (DataSet ds = DataSet.Open(_netCdfFile, ResourceOpenMode.Create))
            {
                // With autocommit off, variables and data stay pending until the Commit at the
                // end.
                ds.IsAutocommitEnabled = false;

                segyLoader.GetNumberOfTraces();

                // The scan gets the same connection and byte order as the loader, plus the header
                // specs and primary key. On success, errorOrResult is parsed as JSON.
                var scan = Tools.ScanSegy(new[] { _segyFile },
                headerFields,
                false,
                0,
                _primaryKey,
                _segyConnection,
                _littleEndian);

                if (scan.isSuccess == false)
                {
                    return false;
                }

                // Parsing and then taking the raw text of the root checks that the result is JSON;
                // invalid JSON throws here instead of returning false.
                string jsonString = System.Text.Json.JsonDocument.Parse(scan.errorOrResult).RootElement.GetRawText();
                if (string.IsNullOrEmpty(jsonString))
                {
                    return false;
                }

                var scanResult = JsonSerializer.Deserialize<SegyScanInfo>(jsonString);
                if (scanResult == null)
                {
                    return false;
                }

                int scanSampleCount = scanResult.sampleCount;
                // At least two segments are required, so a scan with a single segment or none is
                // rejected before any variable is created.
                if (scanResult.segmentInfo.Count <= 1)
                {
                    return false;
                }
                // Apply global metadata if available
                ds.Metadata["title"] = GlobalMeta.Title ?? "CF-Compliant netCDF Data Converted From Segy";
                ds.Metadata["institution"] = GlobalMeta.Institution ?? "";
                ds.Metadata["source"] = GlobalMeta.Source;
                ds.Metadata["history"] = GlobalMeta.History;
                ds.Metadata["comment"] = GlobalMeta.Comment ?? "";

                // x and y each get their own one-dimensional axis. data spans x, y and z in that
                // order, which matches the write position used below.
                var varX = ds.AddVariable<double>("x", "x");
                var varY = ds.AddVariable<double>("y", "y");
                var varZ = ds.AddVariable<double>("z", "z");
                var varData = ds.AddVariable<float>("data", "x", "y", "z");

                varData.Metadata["long_name"] = DataMeta.LongName;
                varData.Metadata["standard_name"] = DataMeta.StandardName;
                var wkt = sref.Wkt ;
                varData.Metadata["esri_pe_string"] = wkt;
                varZ.Metadata["long_name"] = ZMeta.LongName;
                varZ.Metadata["standard_name"] = ZMeta.StandardName;
                varZ.Metadata["units"] = ZMeta.Units;
                // positive=up pairs with the negative depth values written below.
                varZ.Metadata["positive"] = "up";

                varY.Metadata["units"] = sref.Unit.ToString();
                varY.Metadata["long_name"] = YMeta.LongName;
                varY.Metadata["standard_name"] = YMeta.StandardName;

                varX.Metadata["units"] = sref.Unit.ToString();
                varX.Metadata["long_name"] = XMeta.LongName;
                varX.Metadata["standard_name"] = XMeta.StandardName;

                int numSegments = scanResult.segmentInfo.Count;
                int maxSegmentSize = 0;

                // Find the maximum segment size across all segments
                foreach (var segment in scanResult.segmentInfo)
                {
                    int segmentSize = segment.traceStop - segment.traceStart;
                    if (segmentSize > maxSegmentSize)
                    {
                        maxSegmentSize = segmentSize;
                    }
                }

                // lons is indexed by segment and lats by trace position. lats is later written to
                // variable x and lons to variable y.
                var lons = new double[numSegments];
                var lats = new double[maxSegmentSize];
                // Default x and y locations come from the standard ensemble coordinate fields; the
                // header specs may override them below.
                int xHeaderOffset = (int)TraceHeaderFields.EnsembleXCoordinate.ByteLocation;
                int xHeaderWidth = (int)TraceHeaderFields.EnsembleXCoordinate.FieldWidth;
                int yHeaderOffset = (int)TraceHeaderFields.EnsembleYCoordinate.ByteLocation;
                int yHeaderWidth = (int)TraceHeaderFields.EnsembleYCoordinate.FieldWidth;

                if (headerFields != null)
                {
                    var headerInfoList = new List<HeaderFieldData>(headerFields.Length);
                    headerInfoList.AddRange(headerFields.Select(t => HeaderFieldData.FromString(t)));
                    // Matching is case-insensitive and the first spec with that name wins. A spec
                    // for only one axis leaves the other axis at its default.
                    var xField = headerInfoList.FirstOrDefault(h => h.Name.Equals("ensemblexcoordinate", StringComparison.OrdinalIgnoreCase));
                    if (xField != null)
                    {
                        xHeaderOffset = xField.ByteLocation;
                        xHeaderWidth = xField.FieldWidth;
                    }
                    var yField = headerInfoList.FirstOrDefault(h => h.Name.Equals("ensembleycoordinate", StringComparison.OrdinalIgnoreCase));
                    if (yField != null)
                    {
                        yHeaderOffset = yField.ByteLocation;
                        yHeaderWidth = yField.FieldWidth;
                    }
                }

                for (int i = 0; i < numSegments; i++)
                {
                    var segment = scanResult.segmentInfo[i];
                    // Each segment is fetched as one block of traces from traceStart to traceStop.
                    var traces = segyLoader.GetTraces(segment.traceStart, segment.traceStop);
                    int traceCount = traces.Length;

                    // The bound keeps writes inside the grid even if a segment returns more traces
                    // than the longest measured span.
                    for (int j = 0; j < Math.Min(traceCount, maxSegmentSize); j++)
                    {
                        var trace = traces[j];

                        var header = trace.header;
                        var samples = trace.samples;

                        var scalar =
                            /* scalar to be applied to all coordinates, elevation, and depth values.  0 scalar =1,  Positive scalar - scalar, Negative=  1/scalar */
                            segyLoader.ReadFieldFromHeader(trace.header, TraceHeaderFields.CoordinateScalar.ByteLocation, (int)TraceHeaderFields.CoordinateScalar.FieldWidth);

                        var xField =
                            segyLoader.ReadFieldFromHeader(trace.header, xHeaderOffset, xHeaderWidth);
                        var yFeild =
                            segyLoader.ReadFieldFromHeader(trace.header, yHeaderOffset, yHeaderWidth);

                        // apply scalar to x and y coordinates
                        var x = SEGYFilter.ApplyScalar(xField, scalar);
                        var y = SEGYFilter.ApplyScalar(yFeild, scalar);

                        // Each trace overwrites its segment's y slot and its position's x slot.
                        // The stored coordinate is therefore the one from the last trace written
                        // to that slot.
                        lons[i] = y;
                        lats[j] = x;

                        // The position is the trace index within the segment, then the segment
                        // index, then z starting at 0.
                        var pos = new int[] { j, i, 0 };
                        // ensembles
                        float[,,] sampleValues = new float[1, 1, scanSampleCount];
                        for (var k = 0; k < scanSampleCount; k++)
                        {
                            sampleValues[0, 0, k] = samples[k];
                        }

                        varData.PutData(pos, sampleValues);
                    }
                }
                varX.PutData(lats);
                varY.PutData(lons);

                // Z runs downward as negative multiples of the sample interval: an interval of 4
                // gives 0, -4, -8 and so on.
                var depthValues = new double[scanSampleCount];
                for (int i = 0; i < scanSampleCount; i++)
                {
                    depthValues[i] = -i * scanResult.sampleInterval;
                }

                varZ.PutData(depthValues);
                // The single commit writes every pending variable and value.
                ds.Commit();
                return true;
            }
        }
    }
}
