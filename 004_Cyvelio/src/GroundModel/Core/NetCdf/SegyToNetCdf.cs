using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Research.Science.Data;
using SegyInterop;
using static Cyvelio.GroundModel.Core.Segy.TraceHeaderFields;
using ArcGIS.Core.Geometry;
using System.Text.Json;

namespace Cyvelio.GroundModel.Core.NetCdf
{
    /// <summary>
    /// Extended metadata storage for NetCDF global attributes.
    /// </summary>
    public class NetCdfGlobalMeta
    {
        public string Title { get; set; }
        public string Institution { get; set; }
        public string Source { get; set; }
        public string History { get; set; }
        public string Comment { get; set; }
    }
    /// <summary>
    /// Extended variable metadata storage for NetCDF variables.
    /// </summary>
    public class NetCdfVariableMeta
    {
        public string LongName { get; set; }
        public string StandardName { get; set; }
        public string Units { get; set; }
    }
    /// <summary>
    /// One header override parsed from "name=byteLocation:width", e.g. "ensemblexcoordinate=73:4"
    /// gives byte 73, width 4.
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
        public static HeaderFieldData FromString(string input)
        {
            // Split the input string by '=' and ':' to get the name and header offset and width
            var parts = input.Split(['=', ':']);
            // Both '=' and ':' split, so they are interchangeable: "a:1=2" also parses. An extra
            // separator gives more than three parts and throws. An empty name is accepted.
            if (parts.Length != 3)
            { 
                throw new FormatException("Input string is not in the correct format.");
            }
            var name = parts[0];
            // int.TryParse allows a sign and surrounding whitespace. Offsets and widths are not
            // range-checked here.
            if (!int.TryParse(parts[1], out int byteLocation))           
            {
                throw new FormatException("HeaderOffset is not a valid integer.");
            }
            if (!int.TryParse(parts[2], out int fieldWidth))
            {
                throw new FormatException("HeaderWidth is not a valid integer.");
            }
            return new HeaderFieldData(name, byteLocation, fieldWidth);
        }
    }
    /// <summary>
    /// Converts SEGY seismic files to NetCDF format.
    /// </summary>
    public class SegyToNetCdf
    {
        private readonly string _segyFile;
        private readonly string _segyConnection;
        private readonly bool _littleEndian;
        private readonly string _netCdfFile;
        private readonly string _primaryKey;

        /// <summary>
        /// Gets or sets the global metadata attributes.
        /// </summary>
        public NetCdfGlobalMeta GlobalMeta { get; set; } = new NetCdfGlobalMeta();

        /// <summary>
        /// Gets or sets the X dimension variable metadata.
        /// </summary>
        public NetCdfVariableMeta XMeta { get; set; } = new NetCdfVariableMeta
        {
            LongName = "X Coordinate",
            StandardName = "projection_x_coordinate",
            Units = "m"
        };

        /// <summary>
        /// Gets or sets the Y dimension variable metadata.
        /// </summary>
        public NetCdfVariableMeta YMeta { get; set; } = new NetCdfVariableMeta
        {
            LongName = "Y Coordinate",
            StandardName = "projection_y_coordinate",
            Units = "m"
        };

        /// <summary>
        /// Gets or sets the Z dimension variable metadata.
        /// </summary>
        public NetCdfVariableMeta ZMeta { get; set; } = new NetCdfVariableMeta();

        /// <summary>
        /// Gets or sets the data variable metadata.
        /// </summary>
        public NetCdfVariableMeta DataMeta { get; set; } = new NetCdfVariableMeta();

        /// <summary>
        /// Initializes a new instance of the SegyToNetCdf converter.
        /// </summary>
        /// <param name="segyFile">Path to the input SEGY file.</param>
        /// <param name="netCdfFile">Path to the output NetCDF file.</param>
        /// <param name="segyConnection">SEGY connection string (optional).</param>
        /// <param name="littleEndian">True if SEGY file is little-endian.</param>
        /// <param name="primaryKey">Primary key for trace grouping (e.g., "inlinenumber").</param>
        public SegyToNetCdf(
            string segyFile,
            string netCdfFile,
            string? segyConnection = null,
            bool littleEndian = false,
            string primaryKey = "inlinenumber")
        {
            _segyFile = segyFile;
            _netCdfFile = netCdfFile;
            // Null and empty both become empty, so the loader and the scanner never receive null.
            _segyConnection = string.IsNullOrEmpty(segyConnection) ? string.Empty : segyConnection;
            _littleEndian = littleEndian;
            _primaryKey = primaryKey;

            // Initialize global metadata from SEGY file
            GlobalMeta.Source = segyFile;
            // History is stamped when the converter is built, not when Convert runs. Replacing
            // GlobalMeta afterwards drops this Source and History.
            GlobalMeta.History = $"Converted on {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}";
        }

        /// <summary>
        /// Converts the SEGY file to NetCDF format.
        /// </summary>
        /// <param name="headerFields">Optional header fields for grouping traces and locating the X/Y coordinates.</param>
        /// <returns>True if conversion succeeded.</returns>
        public bool Convert(SpatialReference sref, string[]? headerFields = null)
        {
            var loader = new SegyInterop.SegyLoader(_segyFile, _segyConnection, _littleEndian);
            // Create replaces any existing file at this path. With
            // autocommit off, nothing is committed until the Commit at the end, and every early
            // return false leaves without calling it.
            using var ds = DataSet.Open(_netCdfFile, ResourceOpenMode.Create);
            ds.IsAutocommitEnabled = false;
            loader.GetNumberOfTraces();

            // The same headerFields strings go to the scanner and are also parsed below to locate
            // X and Y.
            var scanResult = SegyInterop.Utils.ScanSegy(
                [_segyFile],
                headerFields,
                false,
                0.0,
                _primaryKey,
                _segyConnection,
                _littleEndian);

            if (!scanResult.isSuccess)
            {
                return false; // Failed to scan SEGY file
            }

            // The scan result must be JSON. Text that does not parse throws JsonException here
            // instead of returning false.
            var node = JsonDocument.Parse(scanResult.errorOrResult).RootElement;
            var scanInfo = node.GetRawText();

            if (string.IsNullOrEmpty(scanInfo))
            {
                return false; // No scan info available
            }

            // Deserialize scanInfo to get sample interval and segment info
            var segyScanInfo = JsonSerializer.Deserialize<SegyScanInfo>(scanInfo);
            if (segyScanInfo == null)
            {
                return false; // Failed to deserialize scan info
            }
            var nOfsamplesPerTrace = segyScanInfo.sampleCount;

            // Fewer than two segments counts as failure, since one ensemble would give an axis of
            // length one.
            if(segyScanInfo.segmentInfo.Count <= 1)
            {
                return false; // Only one segment found, need at least 2 for dimensions
            }

            // Global metadata
            ds.Metadata["title"] = GlobalMeta.Title ?? "CF-Compliant netCDF Data Converted From Segy";
            // Unset optional attributes are written as empty strings rather than left out.
            ds.Metadata["institution"] = GlobalMeta.Institution ?? string.Empty;
            ds.Metadata["source"] = GlobalMeta.Source;
            ds.Metadata["history"] = GlobalMeta.History;
            ds.Metadata["comment"] = GlobalMeta.Comment ?? string.Empty;

            // Define dimensions
            var vX = ds.AddVariable<double>("x", "x");
            var vY = ds.AddVariable<double>("y", "y");
            var vZ = ds.AddVariable<double>("z", "z");
            // The first dimension is indexed by trace position within an ensemble and the second
            // by ensemble index. The write indices and coordinate arrays below follow this layout.
            var vData = ds.AddVariable<float>("data", "x", "y", "z");

            // Set variable metadata with proper naming
            vData.Metadata["long_name"] = DataMeta.LongName;
            vData.Metadata["standard_name"] = DataMeta.StandardName;
            // "esri_pe_string" is the ESRI WKT attribute name in a .nc file.
            var esriPeString = sref.Wkt;
            // The spatial reference's WKT goes under the attribute name ArcGIS reads, so the cube
            // can be georeferenced.
            vData.Metadata["esri_pe_string"] = esriPeString;

            // Z coordinate
            vZ.Metadata["long_name"] = ZMeta.LongName;
            vZ.Metadata["standard_name"] = ZMeta.StandardName;
            vZ.Metadata["units"] = ZMeta.Units;
            // The z values written below are zero or negative and fall with sample index. With
            // "up" as positive, later samples read as lower.
            vZ.Metadata["positive"] = "up";


            // Y coordinate
            vY.Metadata["units"] = sref.Unit.ToString();

            vY.Metadata["long_name"] = YMeta.LongName;
            vY.Metadata["standard_name"] = YMeta.StandardName;


            // X coordinate
            vX.Metadata["units"] = sref.Unit.ToString();
            vX.Metadata["long_name"] = XMeta.LongName;
            vX.Metadata["standard_name"] = XMeta.StandardName;


            // Determine dimensions based on segment info
            var nOfEnsembles = segyScanInfo.segmentInfo.Count;
            // Find longest
            int longestEnsemble = 0;
            foreach (var segment in segyScanInfo.segmentInfo)
            {
                // The longest ensemble sets the length of the within-ensemble axis. For a shorter
                // ensemble, the cells past its trace count are never written.
                var count = segment.traceStop - segment.traceStart;
                if (count > longestEnsemble)
                {
                    longestEnsemble = count;
                }
            }

            // Coordinate values along both axes
            var xCoords = new double[nOfEnsembles];
            var yCoords = new double[longestEnsemble];

            // Default to the standard TraceHeaderFields unless headerFields override them

            int xByteLocationOfDefaultEntry = EnsembleXCoordinate.ByteLocation;
            // Defaults come from the standard field table. A headerFields entry named
            // ensemblexcoordinate or ensembleycoordinate, in any case, replaces the byte location
            // and width, and only the first match counts.
            int xFieldWidthOfDefaultEntry = (int)EnsembleXCoordinate.FieldWidth;
            int yByteLocationOfDefaultEntry = EnsembleYCoordinate.ByteLocation;
            int yFieldWidthOfDefaultEntry = (int)EnsembleYCoordinate.FieldWidth;
            if (headerFields != null)
            {
                // Single pass to find X and Y
                List<HeaderFieldData> parsedXYHeaderFields = new (headerFields.Length);
                // Every entry is parsed, not only X and Y, so any malformed entry makes Convert
                // throw FormatException.
                parsedXYHeaderFields.AddRange(headerFields.Select(HeaderFieldData.FromString));
                var parsedX = parsedXYHeaderFields.FirstOrDefault(h => h.Name.Equals("ensemblexcoordinate", StringComparison.OrdinalIgnoreCase));
                if (parsedX != null)
                {
                    xByteLocationOfDefaultEntry = parsedX.ByteLocation;
                    xFieldWidthOfDefaultEntry = parsedX.FieldWidth;
                }

                var parsedY = parsedXYHeaderFields.FirstOrDefault(h => h.Name.Equals("ensembleycoordinate", StringComparison.OrdinalIgnoreCase));
                if (parsedY != null)
                {
                    yByteLocationOfDefaultEntry = parsedY.ByteLocation;
                    yFieldWidthOfDefaultEntry = parsedY.FieldWidth;
                }
            }
            for (var ensembleIndex = 0; ensembleIndex < nOfEnsembles; ensembleIndex++)
            {
                // Read traces in ensemble from loader
                var segment = segyScanInfo.segmentInfo[ensembleIndex];
                var traces = loader.GetTraces(segment.traceStart, segment.traceStop);
                // The bound keeps a segment that returns more traces than the longest count from
                // overrunning the coordinate array.
                for (var crossEnsembleIndex = 0; crossEnsembleIndex < Math.Min(traces.Length, longestEnsemble); crossEnsembleIndex++)
                {
                    var trace = traces[crossEnsembleIndex];
                    var header = trace.header;
                    var data = trace.samples;
                    // The coordinate scalar is always read from its standard location;
                    // headerFields cannot move it.
                    var coordinateScalar = loader.ReadFieldFromHeader(header, CoordinateScalar.ByteLocation, (int)CoordinateScalar.FieldWidth);
                    var xCoordinateAtTrace = loader.ReadFieldFromHeader(header, xByteLocationOfDefaultEntry, xFieldWidthOfDefaultEntry);
                    var yCoordinateAtTrace = loader.ReadFieldFromHeader(header, yByteLocationOfDefaultEntry, yFieldWidthOfDefaultEntry);

                    var xCoordinate = SEGYFilter.ApplyScalar(xCoordinateAtTrace, coordinateScalar); // Coordinate with the scalar applied
                    var yCoordinate = SEGYFilter.ApplyScalar(yCoordinateAtTrace, coordinateScalar); // Coordinate with the scalar applied
                    
                    // Every trace overwrites these slots, so the last trace read sets each axis
                    // value. The axes are only consistent when coordinates repeat along a regular
                    // grid.
                    xCoords[ensembleIndex] = yCoordinate;
                    yCoords[crossEnsembleIndex] = xCoordinate;

                    // Trace entry
                    var indices = new int[] { crossEnsembleIndex, ensembleIndex, 0 };
                    // Each trace is written as a 1×1×n slab at its two indices, z starting at 0.
                    // data must hold at least nOfsamplesPerTrace samples, or the copy throws.
                    var dataSlice = new float[1, 1, nOfsamplesPerTrace];
                    for(var sampleIndex = 0; sampleIndex < nOfsamplesPerTrace; sampleIndex++)
                    {
                        dataSlice[0, 0, sampleIndex] = data[sampleIndex];
                    }
                    vData.PutData(indices, dataSlice);
                }
            }
            vX.PutData(yCoords);
            vY.PutData(xCoords);
            // Z coordinate: negative sample offsets, scaled by the sample interval
            var zCoords = new double[nOfsamplesPerTrace];
            for (int sampleCount = 0; sampleCount < nOfsamplesPerTrace; sampleCount++)
            {
                // Example: interval 4 gives 0, -4, -8, ... in the scan's interval unit.
                zCoords[sampleCount] = (-sampleCount) * segyScanInfo.sampleInterval;
            }
            vZ.PutData(zCoords);
            // Flush.
            ds.Commit();

            return true;
        }
    }
}
