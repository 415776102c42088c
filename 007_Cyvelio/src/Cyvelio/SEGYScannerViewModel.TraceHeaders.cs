/*
 * Reads SEG-Y binary and trace headers through a seismic data accessor and exposes them to the
 * scanner UI as bindable properties. CreateReader sets up the accessor. UpdateTraceTable and
 * BuildTraceHeadersInRange load raw header bytes into the shared SEGYFilter, and
 * MapFilterRowToTraceHeader turns each filter row into a TraceHeader, applying elevation,
 * coordinate and shotpoint scalars according to ApplyScalars and the map-preview override.
 * GetCoordinates separately reads X/Y pairs for the map preview, reading each column as a 4-byte
 * integer or an IEEE float. Setters for coordinate formats, byte positions and trace ranges keep
 * dependent flags such as TraceXYViewingEnabled and ScalarOverrideEnabled in step, and some of
 * them rebuild the trace table once a loader exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Microsoft.Extensions.Logging;
using Cyvelio.GroundModel.Core.SegyScanner;
using Cyvelio.SeismicDataAccessor;

namespace Cyvelio
{
    /// <summary>
    /// SEGY Scanner ViewModel.  Opens SEG-Y files and displays headers.
    /// </summary>
    public partial class SEGYScannerViewModel : TOCMapPaneProviderPane, INotifyPropertyChanged, IProgressValueCounter
    {
        #region Trace Header XY preview Bindings

        public ObservableCollection<TraceHeaderColumn> TraceHeaderColumns
        {
            get => _traceHeaderColumnsRows;
            set => SetProperty(ref _traceHeaderColumnsRows, value);
        }

        /// <summary>
        /// False both when the column collection is null and when no column has View set, so an
        /// unloaded table counts as having nothing to show.
        /// </summary>
        public bool HasVisibleColumns =>
            TraceHeaderColumns?.Any(c => c.View) == true;

        #region X and Y integer coordinate position stuff

        public bool CoordXFieldIsReadonly
        {
            get { return _CoordXFieldIsReadonly; }
            set { SetProperty(ref _CoordXFieldIsReadonly, value); }
        }

        public bool CoordYFieldIsReadonly
        {
            get { return _CoordYFieldIsReadonly; }
            set { SetProperty(ref _CoordYFieldIsReadonly, value); }
        }

        /// <summary>
        /// Index into the coordinate-source choices: 0 = energy source point, 1 = group, 2 =
        /// ensemble midpoint, 3 = user-entered byte position. Choices 0–2 write a fixed header byte
        /// position into MapViewXPos; 3 leaves the position as it is and unlocks the field for
        /// editing.
        /// </summary>
        public int MapViewXPosSelector
        {
            get => view_coordinate_x_byte_position_selector;
            set
            {
                SetProperty(ref view_coordinate_x_byte_position_selector, value);
                if (value == 0)
                {
                    MapViewXPos = (int)SEGYPos.XCoordinateOfEnergySourcePoint;
                }
                if (value == 1)
                {
                    MapViewXPos = (int)SEGYPos.XCoordinateOfGroup;
                }
                if (value == 2)
                {
                    MapViewXPos = (int)SEGYPos.XCoordinateOfEnsembleMidpoint;
                }
                // Setting X also drives the Y selector to the same choice, so X and Y always come
                // from the same header pair after a change here. The Y setter does not update X,
                // so changing Y alone can leave the two selectors different.
                MapViewYPosSelector = value;
                // Only choice 3 makes the field editable; any other value, including values
                // outside 0–3, locks it.
                CoordXFieldIsReadonly = value == 3 ? false : true;
            }
        }

        public int MapViewYPosSelector
        {
            get => view_coordinate_y_byte_position_selector;
            set
            {
                SetProperty(ref view_coordinate_y_byte_position_selector, value);
                if (value == 0)
                {
                    MapViewYPos = (int)SEGYPos.YCoordinateOfEnergySourcePoint;
                }
                if (value == 1)
                {
                    MapViewYPos = (int)SEGYPos.YCoordinateOfGroup;
                }
                if (value == 2)
                {
                    MapViewYPos = (int)SEGYPos.YCoordinateOfEnsembleMidpoint;
                }
                CoordYFieldIsReadonly = value == 3 ? false : true;
            }
        }

        /// <summary>
        /// Header byte position read for X in the map preview. Every change re-evaluates whether
        /// the view button can be enabled, because XYBytePositionsValid depends on this value.
        /// </summary>
        public int MapViewXPos
        {
            get => view_coordinate_x_byte_position;
            set
            {
                SetProperty(ref view_coordinate_x_byte_position, value);
                UpdateViewButtonEnabled();
            }
        }

        public int MapViewYPos
        {
            get => view_coordinate_y_byte_position;
            set
            {
                SetProperty(ref view_coordinate_y_byte_position, value);
                UpdateViewButtonEnabled();
            }
        }

        #endregion

        #region Map integer view coordinates scalar override

        /// <summary>
        /// The X and Y formats are kept equal: choosing a format for X copies it to Y and raises
        /// change notifications for both. The inequality checks stop the two setters from
        /// repeatedly notifying each other. Any real change also re-evaluates whether scalars may
        /// be used and refreshes the column table values.
        /// </summary>
        public int XCoordinateFormatSelector
        {
            get => (int)x_coordinate_format;
            set
            {
                var fmt = (CoordinateFormat)value;
                if (x_coordinate_format != fmt)
                {
                    x_coordinate_format = fmt;
                    NotifyPropertyChanged(() => XCoordinateFormatSelector);
                    if (y_coordinate_format != fmt)
                    {
                        y_coordinate_format = fmt;
                        NotifyPropertyChanged(() => YCoordinateFormatSelector);
                    }
                    UpdateScalarOverrideEnabled();
                    updateTraceColumnTableValues();
                }
            }
        }

        /// <summary>
        /// Mirror of XCoordinateFormatSelector: a new Y format is copied to X, then the scalar
        /// flags and column table values are refreshed.
        /// </summary>
        public int YCoordinateFormatSelector
        {
            get => (int)y_coordinate_format;
            set
            {
                var fmt = (CoordinateFormat)value;
                if (y_coordinate_format != fmt)
                {
                    y_coordinate_format = fmt;
                    NotifyPropertyChanged(() => YCoordinateFormatSelector);
                    if (x_coordinate_format != fmt)
                    {
                        x_coordinate_format = fmt;
                        NotifyPropertyChanged(() => XCoordinateFormatSelector);
                    }
                    UpdateScalarOverrideEnabled();
                    updateTraceColumnTableValues();
                }
            }
        }

        public bool ScalarOverrideEnabled
        {
            get { return scalar_override_enabled; }
            set { SetProperty(ref scalar_override_enabled, value); }
        }

        public bool ApplyScalarsEnabled
        {
            get { return apply_scalars_enabled; }
            set { SetProperty(ref apply_scalars_enabled, value); }
        }

        /// <summary>
        /// IEEE float coordinates are read as numbers directly and have no coordinate scalar, so
        /// both the override and the header-scalar options are disabled whenever either axis is
        /// Float32. For example, X = Int32 and Y = Float32 disables both options.
        /// </summary>
        private void UpdateScalarOverrideEnabled()
        {
            var anyFloat = (x_coordinate_format == CoordinateFormat.Float32
                         || y_coordinate_format == CoordinateFormat.Float32);
            ScalarOverrideEnabled = !anyFloat;
            ApplyScalarsEnabled = !anyFloat;

            // If the user had the override checkbox ticked and then switched
            // one of the coord formats to IEEE, untick automatically so the
            // dependent preview renders the actual IEEE value.
            if (!ScalarOverrideEnabled && ApplyMapPreviewScalerOverride)
            {
                ApplyMapPreviewScalerOverride = false;
            }
            // Applies the same reasoning to the header scalar checkbox: clearing it means
            // MapFilterRowToTraceHeader passes 0 as the scalar instead of the header value.
            if (!ApplyScalarsEnabled && ApplyScalars)
            {
                ApplyScalars = false;
            }
        }

        /// <summary>
        /// All three checks must pass. Because &amp;&amp; short-circuits, the trace-range check,
        /// which queries segyLoader for the trace count, runs only after a spatial reference is
        /// set.
        /// </summary>
        public bool GetTraceXYViewingEnabled()
        {
            return SpatialRefIsSet && TraceViewMinMaxValid() && XYBytePositionsValid();
        }

        public bool TraceXYViewingEnabled
        {
            get
            {
                return this._map_view_enabled;
            }
            set
            {
                SetProperty(ref this._map_view_enabled, value);
            }
        }

        /// <summary>
        /// Pushes the computed result into the bound property so the UI is notified. It is called
        /// from the byte-position setters and mirrored in the trace-range setters.
        /// </summary>
        public void UpdateViewButtonEnabled()
        {
            TraceXYViewingEnabled = GetTraceXYViewingEnabled();
        }

        #endregion

        #endregion

        /// <summary>
        /// Opens an accessor for the file (optionally with a cloud connection string) and compares
        /// the endianness it reports with the requested one. A reported Segy.Endian.SBE maps to
        /// Little and any other value maps to Big. Endianess is updated only when the detected
        /// value differs from the requested one. Failures are logged as a warning and not rethrown,
        /// so the caller keeps running with whatever segyLoader then holds.
        /// </summary>
        private void CreateReader(string filename, SEGYReader.Endian endian)
        {
            try
            {
                segyLoader = SeismicAccessorFactory.Create(filename, CloudConnectionConfig?.GetConnectionString());
                var endiness = segyLoader.GetEndianness();
                SEGYReader.Endian val = endiness == Segy.Endian.SBE ? SEGYReader.Endian.Little : SEGYReader.Endian.Big;
                if (val != endian)
                {
                    if (val == SEGYReader.Endian.Big)
                    {
                        this.Endianess = EndianName.Big;
                    }
                    else
                    {
                        this.Endianess = EndianName.Little;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("Failed to create loader: "+e.Message);
            }
        }

        /// <summary>
        /// Chooses the field width from the SEG-Y binary header byte position: positions 3201–3212
        /// and 3261–3264 are read as 4-byte values, and all others as 2 bytes. For example, 3205
        /// reads 4 bytes and 3217 (sample interval) reads 2.
        /// </summary>
        private int GetBinaryHeaderValue(int position)
        {
            var val_length = 2;
            // Determine whether it is 2 or 4 bytes
            if (
                (3201 <= position && position <= 3204) ||
                (3205 <= position && position <= 3208) ||
                (3209 <= position && position <= 3212) ||
                (3261 <= position && position <= 3264)
            )
            {
                val_length = 4;
            }

            return segyLoader.GetBinaryHeaderValue(position, val_length);
        }

        /// <summary>
        /// Checks that a trace number fits within the range of the trace table.
        /// </summary>
        private bool TraceInTableRange(long trace)
        {
            // An empty table reports every trace as out of range. Otherwise the bounds come from
            // the smallest and largest loaded TraceNr. For example, rows 951–1000 accept 975 and
            // reject 1001.
            if (TraceHeaders.Count > 0)
            {
                var first = TraceHeaders.Min(t => t.TraceNr);
                var last = TraceHeaders.Max(t => t.TraceNr);
                if (trace >= first && trace <= last)
                {
                    return true;
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Updates the trace table content based on the slider and reader param.
        /// </summary>
        private void UpdateTraceTable()
        {
            // clamped window width
            long width = _sliderStep;                    // length you want

            // normal case: current + width stays inside bounds
            long start = CurrentTrace;
            // The window is _sliderStep traces long and starts at the 1-based CurrentTrace.
            long trace_count = _sliderStep;

            // only when the normal case overflows do we do the special clamp
            if (CurrentTrace + trace_count > MaxTrace)
            {
                trace_count = _sliderStep;
                // pin ourselves exactly `width` traces from the end
                start = MaxTrace - _sliderStep + 1;
            }

            // The shared filter is sized for the window before any headers are added. The same
            // filter instance is read back row by row by MapFilterRowToTraceHeader below.
            filter.Allocate(trace_count);
            // The accessor uses zero-based trace indices, while start is 1-based, so trace 951 is
            // fetched as index 950.
            var first_zero_based_trace_nr = start - 1;
            var step_1_based = 1L;
            List<byte[]> headers = new List<byte[]>();
            for (var i = first_zero_based_trace_nr; i < first_zero_based_trace_nr + trace_count; i += step_1_based)
            {
                // Headers are fetched one trace at a time using a half-open range [i, i+1). A
                // header is added only when the accessor returns one.
                var returned_headers = segyLoader.GetTraceHeaders(i, i + 1);
                if (returned_headers.Length > 0)
                {
                    headers.Add(returned_headers[0]);
                }
            }
            // The accessor's own field reader is passed in so the filter decodes integer fields
            // with the file's byte order.
            filter.AddTraceHeaders(headers.ToArray(), (header, pos, width) => segyLoader.ReadFieldFromHeader(header, pos, width));

            // Build trace headers
            var headerList = new List<TraceHeader>();
            // Filter row i corresponds to absolute trace start + i. That 1-based number is stored
            // as TraceNr, which TraceInTableRange later uses.
            for (int i = 0; i < trace_count; i++)
            {
                var header = MapFilterRowToTraceHeader(start + i, i);
                headerList.Add(header);
            }
            // The list is replaced as a whole rather than edited in place, so bindings see a
            // single property change.
            TraceHeaders = headerList;
        }

        /// <summary>
        /// Maps a single filter row to a TraceHeader by looking up columns by SEGYPos.
        /// No hardcoded indices — works regardless of which columns were added.
        /// </summary>
        private TraceHeader MapFilterRowToTraceHeader(long traceNr, int filterRowIndex)
        {
            var header = new TraceHeader();
            var row = (long)filterRowIndex;

            // Trace Nr is a 1-based absolute index, set directly
            header.TraceNr = traceNr;

            // ints
            var index = filter.IndexOfPosition(SEGYPos.TraceSequenceNumberWithinLineOrFile);
            var val = filter.GetValue(row, index);
            header.TraceSeqNumberWithinLine = val;

            index = filter.IndexOfPosition(SEGYPos.TraceSequenceNumberWithinSEGYFile);
            val = filter.GetValue(row, index);
            header.TraceSeqNumberWithinFile = val;

            index = filter.IndexOfPosition(SEGYPos.OriginalFieldRecordNumber);
            val = filter.GetValue(row, index);
            header.OriginalFieldRecordNumber = val;

            index = filter.IndexOfPosition(SEGYPos.TraceNumberWithinTheOriginalFieldRecord);
            val = filter.GetValue(row, index);
            header.TraceWithinOriginalFieldRecord = val;

            index = filter.IndexOfPosition(SEGYPos.EnergySourcePointNumber);
            val = filter.GetValue(row, index);
            header.EnergySourcePointNumber = val;

            index = filter.IndexOfPosition(SEGYPos.EnsembleNumber);
            val = filter.GetValue(row, index);
            header.EnsembleNumber = val;

            index = filter.IndexOfPosition(SEGYPos.TraceNumberWithinEnsemble);
            val = filter.GetValue(row, index);
            header.TraceNumberInEnsemble = val;

            index = filter.IndexOfPosition(SEGYPos.TraceIdentificationCode);
            val = filter.GetValue(row, index);
            header.TraceIdentificationCode = val;

            // elevations and depths (doubles)
            index = filter.IndexOfPosition(SEGYPos.ElevationsScalar);
            // The header's elevation scalar is recorded before it may be replaced, so the table
            // can still show it when scaling is off.
            var elevScalar = filter.GetValue(row, index);
            header.ElevationScalar = elevScalar;

            // apply scalar when needed
            if (!ApplyScalars)
            {
                // With scalars off, every elevation and depth field below is read with a scalar of
                // 0 instead of the header value.
                elevScalar = 0;
            }

            index = filter.IndexOfPosition(SEGYPos.ReceiverGroupElevation);
            var dval = filter.GetValueAsDouble(row, index, elevScalar);
            header.ElevationOfReceiverGroup = dval;

            index = filter.IndexOfPosition(SEGYPos.SurfaceElevationAtSourceLocation);
            dval = filter.GetValueAsDouble(row, index, elevScalar);
            header.SurfaceElevationAtSourceLocation = dval;

            index = filter.IndexOfPosition(SEGYPos.SourceDepthBelowTheSurface);
            dval = filter.GetValueAsDouble(row, index, elevScalar);
            header.SourceDepthBelowSurface = dval;

            index = filter.IndexOfPosition(SEGYPos.DatumElevationAtReceiverGroup);
            dval = filter.GetValueAsDouble(row, index, elevScalar);
            header.SeismicDatumElevationAtReceiverGroup = dval;

            index = filter.IndexOfPosition(SEGYPos.DatumElevationAtSourceLocation);
            dval = filter.GetValueAsDouble(row, index, elevScalar);
            header.SeismicDatumElevationAtSource = dval;

            index = filter.IndexOfPosition(SEGYPos.WaterDepthAtSourceLocation);
            dval = filter.GetValueAsDouble(row, index, elevScalar);
            header.WaterColumnHeightAtSourceLocation = dval;

            index = filter.IndexOfPosition(SEGYPos.WaterDepthAtReceiverGroupLocation);
            dval = filter.GetValueAsDouble(row, index, elevScalar);
            header.WaterColumnHeightAtReceiverGroupLocation = dval;

            // coordinate units
            index = filter.IndexOfPosition(SEGYPos.CoordinateUnits);
            val = filter.GetValue(row, index);
            header.CoordinateUnits = val;

            // lag times, muting
            index = filter.IndexOfPosition(SEGYPos.LagTimeA);
            val = filter.GetValue(row, index);
            header.LagTimeA = val;

            index = filter.IndexOfPosition(SEGYPos.LagTimeB);
            val = filter.GetValue(row, index);
            header.LagTimeB = val;

            index = filter.IndexOfPosition(SEGYPos.DelayRecordingTime);
            val = filter.GetValue(row, index);
            header.DelayRecordingTime = val;

            index = filter.IndexOfPosition(SEGYPos.MuteTimeStart);
            val = filter.GetValue(row, index);
            header.MuteTimeStart = val;

            index = filter.IndexOfPosition(SEGYPos.MuteTimeEnd);
            val = filter.GetValue(row, index);
            header.MuteTimeEnd = val;

            index = filter.IndexOfPosition(SEGYPos.NumberOfSamplesInThisTrace);
            val = filter.GetValue(row, index);
            header.NumberOfSamplesInThisTrace = val;

            index = filter.IndexOfPosition(SEGYPos.SampleIntervalForThisTrace);
            val = filter.GetValue(row, index);
            header.SampleIntervalForThisTrace = val;

            // coordinate scalar
            index = filter.IndexOfPosition(SEGYPos.CoordinateScalar);
            // The raw coordinate scalar is kept on the header for display even when it is not used
            // for scaling.
            var coordScalar = filter.GetValue(row, index);
            header.CoordinateScalar = coordScalar;

            // coordinates
            double coordFactor = 1.0;
            if (!ApplyScalars)
            {
                coordScalar = 0;
            }
            else if (ApplyMapPreviewScalerOverride)
            {
                // The override is a plain multiplier, as in the map preview, applied to the raw
                // value.
                coordScalar = 0;
                coordFactor = MapPreviewScalerOverride;
            }

            index = filter.IndexOfPosition(SEGYPos.XCoordinateOfEnergySourcePoint);
            // The same scalar and factor are applied to all six coordinate fields, so source,
            // group and ensemble positions always share one scaling.
            var coord = filter.GetValueAsDouble(row, index, coordScalar) * coordFactor;
            header.SourceXCoordinate = coord;

            index = filter.IndexOfPosition(SEGYPos.YCoordinateOfEnergySourcePoint);
            coord = filter.GetValueAsDouble(row, index, coordScalar) * coordFactor;
            header.SourceYCoordinate = coord;

            index = filter.IndexOfPosition(SEGYPos.XCoordinateOfGroup);
            coord = filter.GetValueAsDouble(row, index, coordScalar) * coordFactor;
            header.GroupXCoordinate = coord;

            index = filter.IndexOfPosition(SEGYPos.YCoordinateOfGroup);
            coord = filter.GetValueAsDouble(row, index, coordScalar) * coordFactor;
            header.GroupYCoordinate = coord;

            index = filter.IndexOfPosition(SEGYPos.XCoordinateOfEnsembleMidpoint);
            coord = filter.GetValueAsDouble(row, index, coordScalar) * coordFactor;
            header.EnsembleXCoordinate = coord;

            index = filter.IndexOfPosition(SEGYPos.YCoordinateOfEnsembleMidpoint);
            coord = filter.GetValueAsDouble(row, index, coordScalar) * coordFactor;
            header.EnsembleYCoordinate = coord;

            // more ints
            index = filter.IndexOfPosition(SEGYPos.YearDataRecorded);
            val = filter.GetValue(row, index);
            header.YearDataRecorded = val;

            index = filter.IndexOfPosition(SEGYPos.DayOfYear);
            val = filter.GetValue(row, index);
            header.DayOfYear = val;

            index = filter.IndexOfPosition(SEGYPos.HourOfDay);
            val = filter.GetValue(row, index);
            header.HourOfDay = val;

            index = filter.IndexOfPosition(SEGYPos.MinuteOfHour);
            val = filter.GetValue(row, index);
            header.MinuteOfHour = val;

            index = filter.IndexOfPosition(SEGYPos.SecondOfMinute);
            val = filter.GetValue(row, index);
            header.SecondOfMinute = val;

            index = filter.IndexOfPosition(SEGYPos.TimeBasicCode);
            val = filter.GetValue(row, index);
            header.TimeBasicCode = val;

            index = filter.IndexOfPosition(SEGYPos.TaperOverTravelTimeWhereTaper);
            val = filter.GetValue(row, index);
            header.TaperOverTravel = val;

            index = filter.IndexOfPosition(SEGYPos.InlineNumber);
            val = filter.GetValue(row, index);
            header.Inline = val;

            index = filter.IndexOfPosition(SEGYPos.CrosslineNumber);
            val = filter.GetValue(row, index);
            header.Crossline = val;

            // Shotpoint — may need scaling
            index = filter.IndexOfPosition(SEGYPos.ShotpointScalar);
            var sps = filter.GetValue(row, index);
            header.ShotpointScalar = sps;

            // With scalars off, the raw integer shotpoint is only converted to double. Otherwise
            // it is scaled by the shotpoint scalar (bytes of SEGYPos.ShotpointScalar), not by the
            // coordinate scalar.
            if (!ApplyScalars)
            {
                index = filter.IndexOfPosition(SEGYPos.ShotpointNumber);
                val = filter.GetValue(row, index);
                header.Shotpoint = Convert.ToDouble(val);
            }
            else
            {
                index = filter.IndexOfPosition(SEGYPos.ShotpointNumber);
                dval = filter.GetValueAsDouble(row, index, sps);
                header.Shotpoint = dval;
            }

            return header;
        }

        /// <summary>
        /// Builds headers for the zero-based, half-open range [first, lastExclusive), so TraceNr is
        /// i + 1. For example, first = 0 and lastExclusive = 3 gives traces 1, 2 and 3 from filter
        /// rows 0–2. All headers are read in a single accessor call into the shared filter, which
        /// is the same filter UpdateTraceTable uses.
        /// </summary>
        public List<TraceHeader> BuildTraceHeadersInRange(long first, long lastExclusive)
        {
            // Read all headers in the range
            var count = lastExclusive - first;
            // The initial capacity is capped at 100000, so a very large range does not preallocate
            // a huge list; the list still grows as needed.
            var result = new List<TraceHeader>((int)Math.Min(count, 100000));
            var headers = segyLoader.GetTraceHeaders(first, lastExclusive);
            filter.AddTraceHeaders(headers, (header, pos, width) => segyLoader.ReadFieldFromHeader(header, pos, width));
            for (long i = first; i < lastExclusive; i++)
            {
                var filterRowIdx = (int)(i - first);
                var th = MapFilterRowToTraceHeader(i + 1, filterRowIdx);
                result.Add(th);
            }
            return result;
        }

        /// <summary>
        /// Inserts a space before each capital letter and trims the leading space, so "TraceNumber"
        /// becomes "Trace Number" and "XYPos" becomes "X Y Pos".
        /// </summary>
        public static string SplitCamelCase(string input)
        {
            return Regex.Replace(input, "([A-Z])", " $1", RegexOptions.Compiled).Trim();
        }

        /// <summary>
        /// Reads a single coordinate value from a trace header, handling
        /// both integer fields (SCALCO scalar may apply) and IEEE floats
        /// (number read directly, no scalar applies).
        /// </summary>
        private double ReadCoordinateValue(long trace, int bytePos, CoordinateFormat format,
                                           bool applyScalar, bool scalarOverride, double scalarValue)
        {
            double value = 0;

            if (format == CoordinateFormat.Float32)
            {
                var header = segyLoader.GetTraceHeader(trace);
                value = segyLoader.ReadFloatFieldFromHeader(header, bytePos, 4, ieee: true);
            }
            else
            {
                // Integer coordinates are read as 4-byte header values. A scalar is considered
                // only when applyScalar is set. With scalarOverride, the value is multiplied by
                // scalarValue; without it, the header coordinate scalar is used.
                value = segyLoader.GetTraceHeaderValue(trace, bytePos, 4);
                if (applyScalar)
                {
                    if (scalarOverride)
                    {
                        value = value * scalarValue;
                    }
                    else
                    {
                        var scalCo = segyLoader.GetTraceHeaderValue(trace, (int)SEGYPos.CoordinateScalar, 2);
                        // Header scalar rule: a value above 1 multiplies, a negative value divides
                        // by its magnitude, and 0 or 1 leaves the value unchanged. Example: raw
                        // 500000 with scalar −100 gives 5000; with scalar 10 it gives 5000000.
                        if (scalCo > 1)
                        {
                            value = value * scalCo;
                        }
                        else if (scalCo < 0)
                        {
                            value = value / (-(scalCo));
                        }
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Does the same work as ReadCoordinateValue, but takes the accessor as a parameter and
        /// reads fields from the fetched header bytes. Here scaling happens if either flag is set,
        /// and the override takes precedence over the header scalar. Float32 values are never
        /// scaled.
        /// </summary>
        private static double ReadCoordinateValueStatic(ISeismicDataAccessor loader, long trace, int bytePos,
                                                         CoordinateFormat format, bool useTraceHeaderScaler, bool overrideScaler, double scalarValue)
        {
            double value = 0;

            if (format == CoordinateFormat.Float32)
            {
                var header = loader.GetTraceHeader(trace);
                value = loader.ReadFloatFieldFromHeader(header, bytePos, 4, ieee: true);
            }
            else
            {
                var header = loader.GetTraceHeader(trace);
                value = loader.ReadFieldFromHeader(header, bytePos, 4);
                if (useTraceHeaderScaler || overrideScaler)
                {
                    if (overrideScaler)
                    {
                        value = value * scalarValue;
                    }
                    else
                    {
                        var headerN = loader.GetTraceHeader(trace);
                        var scalCo = loader.ReadFieldFromHeader(headerN, (int)SEGYPos.CoordinateScalar, 2);
                        if (scalCo > 1)
                        {
                            value = value * scalCo;
                        }
                        else if (scalCo < 0)
                        {
                            value = value / (-(scalCo));
                        }
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Returns one coordinate per trace from first_trace to last_trace inclusive, stepping by
        /// step, with trace indices passed to the accessor unchanged. For example, 0 to 10 with
        /// step 5 reads traces 0, 5 and 10. If either axis is Float32, each trace is read directly.
        /// Otherwise a dedicated integer filter path is used. An optional seconds-of-arc conversion
        /// runs last.
        /// </summary>
        public IList<Coordinate2D> GetCoordinates(long first_trace, long last_trace, long step,
            int byte_pos_x, int byte_pos_y, bool scalarOverride, double scalar, bool convertFromSecsOfArc,
            CoordinateFormat xFormat, CoordinateFormat yFormat)
        {
            var coords = new List<Coordinate2D>();
            // When either coord is IEEE, the int filter is unusable; fall back
            // to direct Float32 reads per trace. The int filter path remains
            // the fast path for integer-format previews.
            if (xFormat == CoordinateFormat.Float32 || yFormat == CoordinateFormat.Float32)
            {
                for (long i = first_trace; i <= last_trace; i += step)
                {
                    double x = 0, y = 0;
                    // One header read per trace serves both axes. Each axis is decoded as an IEEE
                    // float or a 4-byte integer according to its own format.
                    var header = segyLoader.GetTraceHeader(i);
                    if (xFormat == CoordinateFormat.Float32)
                    {
                        x = segyLoader.ReadFloatFieldFromHeader(header, byte_pos_x, 4, ieee: true);
                    }
                    else
                    {
                        x = segyLoader.ReadFieldFromHeader(header, byte_pos_x, 4);
                    }
                    if (yFormat == CoordinateFormat.Float32)
                    {
                        y = segyLoader.ReadFloatFieldFromHeader(header, byte_pos_y, 4, ieee: true);
                    }
                    else
                    {
                        y = segyLoader.ReadFieldFromHeader(header, byte_pos_y, 4);
                    }

                    // Without the override, a factor is derived from the header coordinate scalar
                    // and applied only to columns whose format is Int32_0_1. With the override,
                    // both columns are multiplied by the override, including an IEEE column. A
                    // column in any other format gets no scalar on this path.
                    if (!scalarOverride && (xFormat == CoordinateFormat.Int32_0_1 || yFormat == CoordinateFormat.Int32_0_1))
                    {
                        // Apply scalar per column independently — IEEE columns
                        // do not pass through SCALCO.
                        var scal = segyLoader.ReadFieldFromHeader(header, (int)SEGYPos.CoordinateScalar, 2);
                        double s = SEGYFilter.ApplyScalar(1.0, scal);
                        if (xFormat == CoordinateFormat.Int32_0_1) x *= s;
                        if (yFormat == CoordinateFormat.Int32_0_1) y *= s;
                    }
                    else if (scalarOverride)
                    {
                        x = x * scalar;
                        y = y * scalar;
                    }
                    coords.Add(new Coordinate2D(x, y));
                }
            }
            else
            {
                // A local SEGYFilter is created here, separate from the shared filter field, so
                // building a preview does not disturb the rows behind the trace table.
                var filter = new SEGYFilter();
                int coord_col_x = filter.AddFilter(byte_pos_x, 4);
                int coord_col_y = filter.AddFilter(byte_pos_y, 4);
                // The coordinate scalar column is registered with the two coordinate columns so
                // that GetScaledValue can look up each row's scalar.
                int scalar_col = filter.AddFilter(SEGYPos.CoordinateScalar, 2);

                var numOfTraces = SEGYReader.CalculateNumberOfTraces(first_trace, last_trace, step);

                // Build headers from segyLoader
                var headerList = new List<byte[]>();
                // Fetches the same inclusive, stepped set of traces as the float path, one header
                // at a time. Filter row j therefore corresponds to trace first_trace + j·step.
                for (long traceToFetch = first_trace; traceToFetch <= last_trace; traceToFetch += step)
                {
                    var returned_headers = segyLoader.GetTraceHeaders(traceToFetch, traceToFetch + 1);
                    if (returned_headers.Length > 0)
                    {
                        headerList.Add(returned_headers[0]);
                    }
                }
                filter.AddTraceHeaders(headerList.ToArray(),
                    (header, pos, width) => segyLoader.ReadFieldFromHeader(header, pos, width));

                if (!scalarOverride)
                {
                    for (long j = 0; j < numOfTraces; j++)
                    {
                        double x = filter.GetScaledValue(j, coord_col_x, scalar_col);
                        double y = filter.GetScaledValue(j, coord_col_y, scalar_col);
                        coords.Add(new Coordinate2D(x, y));
                    }
                }
                else
                {
                    // With the override, the header scalar column is ignored and both raw values
                    // are multiplied by the override value.
                    for (long j = 0; j < numOfTraces; j++)
                    {
                        double x = filter.GetValueAsDouble(j, coord_col_x);
                        double y = filter.GetValueAsDouble(j, coord_col_y);
                        x = x * scalar;
                        y = y * scalar;
                        coords.Add(new Coordinate2D(x, y));
                    }
                }
            }

            // Applied after any scaling. For example, 36000 seconds of arc becomes 10 decimal
            // degrees.
            if (convertFromSecsOfArc)
            {
                // if the coords are in seconds of arc, divide by 3600 to get decimal degrees.
                coords = coords.Select(c => new Coordinate2D(c.X / 3600, c.Y / 3600)).ToList();
            }

            return coords;
        }

        public string ViewTraceStep
        {
            get { return view_trace_step; }
            // Only integers from 1 to MaxTrace are stored. Other input keeps the previous step,
            // but the viewing flag is re-evaluated either way.
            set
            {
                long val;
                if (long.TryParse(value, out val))
                {
                    if (val >= 1 && val <= MaxTrace)
                    {
                        SetProperty(ref view_trace_step, value);
                    }
                }
                TraceXYViewingEnabled = GetTraceXYViewingEnabled();
            }
        }

        /// <summary>
        /// Changing the override refreshes both the column table and the trace table, but only once
        /// a loader exists, since both tables read through segyLoader. UpdateScalarOverrideEnabled
        /// clears this flag for IEEE formats, which also triggers that refresh.
        /// </summary>
        public bool ApplyMapPreviewScalerOverride
        {
            get => apply_map_preview_scaler_override;
            set
            {
                SetProperty(ref apply_map_preview_scaler_override, value);
                if (segyLoader != null)
                {
                    updateTraceColumnTableValues();
                    UpdateTraceTable();
                }
            }
        }

        public bool ConvertFromSecondsOfArc
        {
            get => convertFromSecondsOfArc_;
            set
            {
                SetProperty(ref convertFromSecondsOfArc_, value);
            }
        }

        // scan info tab
        public int ScanInfoInlineBytePosition
        {
            get { return scan_info_inline_byteposition; }
            set
            {
                SetProperty(ref scan_info_inline_byteposition, value);
                // if we edit after a scan, need to scan again
                this.ScanValidated = false;
                UpdateSampleViewerInlineCrosslines();
            }
        }

        public int ScanInfoCrosslineBytePosition
        {
            get { return scan_info_crossline_byteposition; }
            set
            {
                SetProperty(ref scan_info_crossline_byteposition, value);
                // if we edit after a scan, need to scan again
                this.ScanValidated = false;
                UpdateSampleViewerInlineCrosslines();
            }
        }

        /// <summary>
        /// Samples can be loaded only after they have been read and the scan has classified the
        /// data as 2D or 3D, not unknown.
        /// </summary>
        public bool SampleLoadIsEnabled
        {
            get
            {
                return SamplesAreLoaded && !ScanDimensionIsUnknown;
            }
        }

        public bool ScanDimensionIs3D // 0 = 2d, 1 = 3d, 2 = unknown
        {
            get
            {
                return this.ScanInfoDimensionIndex == 1;
            }
        }

        public bool ScanDimensionIs2D // 0 = 2d, 1 = 3d, 2 = unknown
        {
            get
            {
                return this.ScanInfoDimensionIndex == 0;
            }
        }

        public bool ScanDimensionIsUnknown // 0 = 2d, 1 = 3d, 2 = unknown
        {
            get
            {
                return this.ScanInfoDimensionIndex == 2;
            }
        }

        /// <summary>
        /// Tables are rebuilt only while the override is active, because MapFilterRowToTraceHeader
        /// uses this value only in that case.
        /// </summary>
        public double MapPreviewScalerOverride
        {
            get => map_preview_scaler_override;
            set
            {
                SetProperty(ref map_preview_scaler_override, value);
                if (segyLoader != null && ApplyMapPreviewScalerOverride)
                {
                    updateTraceColumnTableValues();
                    UpdateTraceTable();
                }
            }
        }

        /// <summary>
        /// Only integers within MinTrace–MaxTrace are stored; anything else keeps the previous
        /// value. The viewing flag is refreshed afterwards because TraceViewMinMaxValid reads this
        /// string.
        /// </summary>
        public string ViewTraceMin
        {
            get { return view_trace_min; }
            set
            {
                long val;
                if (long.TryParse(value, out val))
                {
                    if (val >= this.MinTrace && val <= this.MaxTrace)
                    {
                        SetProperty(ref view_trace_min, value);
                    }
                }
                TraceXYViewingEnabled = GetTraceXYViewingEnabled();
            }
        }

        /// <summary>
        /// Same acceptance rule as ViewTraceMin. Ordering between minimum and maximum is not
        /// enforced here but in TraceViewMinMaxValid.
        /// </summary>
        public string ViewTraceMax
        {
            get { return view_trace_max; }
            set
            {
                long val;
                if (long.TryParse(value, out val))
                {
                    if (val >= this.MinTrace && val <= this.MaxTrace)
                    {
                        SetProperty(ref view_trace_max, value);
                    }
                }
                TraceXYViewingEnabled = GetTraceXYViewingEnabled();
            }
        }

        /// <summary>
        /// Accepts only integers that lie within MinTrace–MaxTrace. Unlike the minimum and maximum
        /// setters, it does not re-evaluate the viewing flag.
        /// </summary>
        public string ViewTraceCount
        {
            get { return view_number_of_traces; }
            set
            {
                long val;
                if (long.TryParse(value, out val))
                {
                    if (val >= this.MinTrace && val <= this.MaxTrace)
                    {
                        SetProperty(ref view_number_of_traces, value);
                    }
                }
            }
        }

        /// <summary>
        /// Both strings must parse, the minimum must be at least 1, the maximum must not exceed the
        /// accessor's trace count, and the minimum must not exceed the maximum. For example, with
        /// 1000 traces, 10–500 passes, while 500–10 and 1–1001 fail. segyLoader must already be
        /// set.
        /// </summary>
        public bool TraceViewMinMaxValid()
        {
            var min_str = ViewTraceMin;
            var max_str = ViewTraceMax;
            long view_min;
            var valid_min = long.TryParse(min_str, out view_min);
            long view_max;
            var valid_max = long.TryParse(max_str, out view_max);
            if (!valid_min || !valid_max)
            {
                return false;
            }

            if (view_min < 1 || view_max > this.segyLoader.GetTraceCount() || view_min > view_max)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts X byte positions from 0 to 236 and Y positions from 0 to 235. Anything outside
        /// those bounds disables the map view through GetTraceXYViewingEnabled.
        /// </summary>
        public bool XYBytePositionsValid()
        {
            int xbp = MapViewXPos;
            int ybp = MapViewYPos;

            if (xbp < 0 || xbp > 236 || ybp < 0 || ybp > 235)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rereads every binary header row from the file, using the 2- or 4-byte width rule in
        /// GetBinaryHeaderValue. It then assigns a new list so the binding refreshes.
        /// </summary>
        private void UpdateBinaryHeadersFromFile()
        {
            var updated_rows = new List<BinaryHeaderRow>();

            foreach (var row in this.BinaryHeaderRows)
            {
                var pos = row.Position;
                var val = GetBinaryHeaderValue(pos);

                row.Value = val;
                updated_rows.Add(row);
            }

            BinaryHeaderRows = updated_rows;
            // Copies the rows at 3217 (sample interval) and 3221 (samples per trace) into their
            // own properties. First throws if either row is missing from BinaryHeaderRows.
            var sample_interval = updated_rows.Where(r => r.Position == 3217).Select(r => r.Value).First();
            SampleIntervalInFile = sample_interval;
            var num_samples = updated_rows.Where(r => r.Position == 3221).Select(r => r.Value).First();
            NumberOfSamplesInTrace = num_samples;
        }

        public int SampleIntervalInFile
        {
            get
            {
                return this.simpleintervalinfile;
            }
            set
            {
                SetProperty(ref simpleintervalinfile, value);
            }
        }

        public int NumberOfSamplesInTrace
        {
            get
            {
                return this.number_of_samples_in_trace;
            }
            set
            {
                SetProperty(ref this.number_of_samples_in_trace, value);
            }
        }

        public double SampleIntervalInViewer
        {
            get
            {
                return this.sample_interval_in_viewer;
            }
            set
            {
                SetProperty(ref this.sample_interval_in_viewer, value);
            }
        }
    }
}
