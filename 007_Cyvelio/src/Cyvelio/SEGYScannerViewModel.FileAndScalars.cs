/*
 * Loads a seismic file into the scanner pane, exposes the scalar, vertical unit and colour table
 * choices the sample viewer uses, and batch-imports SEG-Y files as polyline features.
 * UpdateFromFileChange creates the reader and derives the coordinate system, textual header, trace
 * range, binary headers and trace header tables from it. The scalar properties turn a combo index
 * into no scaling, a header value read from the trace under the mouse, or a typed value.
 * SEGY_2D_3D_ImportFiles runs on the QueuedTask thread, opening each file in turn, optionally
 * writing its samples as a raster, and storing header fields, shotpoint range and trace
 * coordinates in a new row.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Internal.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Cyvelio.GroundModel.Core.SegyScanner;
using Cyvelio.OpenCVUtilities;
using Cyvelio.SeismicDataAccessor;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using SegyInterop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Cyvelio.SEGYReader;
using Convert = System.Convert;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;
using Polyline = ArcGIS.Core.Geometry.Polyline;
using Task = System.Threading.Tasks.Task;

#nullable enable annotations

namespace Cyvelio
{
    public partial class SEGYScannerViewModel
    {
        /// <summary>
        /// Rebuilds the pane from SEGYFilename and Endianess: clears the previous scan and viewer,
        /// creates the reader, and fills the text header, trace range, binary headers and trace
        /// header tables from it. The flags are reset before the reader is checked, so a file that
        /// fails to open leaves ScanValidated false and the viewer empty, while FileIsLoaded
        /// reflects only whether a name is set.
        /// </summary>
        public void UpdateFromFileChange()
        {
            FileIsLoaded  = !string.IsNullOrEmpty(SEGYFilename);
            ScanValidated = false;
            ScanInfoText  = string.Empty;
            ResetSamplesViewer();
			string file_path = SEGYFilename;
			// The pane's EndianName choice is translated to the reader's Endian type; anything
			// other than Little opens the file as big-endian.
			Endian segy_endian = Endianess == EndianName.Little ? Endian.Little : Endian.Big;
			CreateReader(file_path, segy_endian);

			// A null or invalid segyLoader after CreateReader means the file could not be opened;
			// either case shows a message and stops before any header is read.
			if (segyLoader == null || !segyLoader.IsValid)
			{
				MessageBox.Show($"Failed to open {file_path}");
				return;
			}

            // A file without trace headers only triggers a warning; loading continues so the
            // textual and binary headers are still filled in.
            if (segyLoader is { HasSegyTraceHeaders: false })
            {
                MessageBox.Show(
                    "This VDS file does not contain SEG-Y trace headers. Trace-header values, " +
                    "header statistics and the trace map will not be available. The file was " +
                    "likely produced from a non-SEG-Y source, or trace-header preservation was " +
                    "disabled during conversion.",
                    "Seismic Scanner");
            }

			// Bytes 89–90 of the first trace header hold the SEG-Y coordinate units code, where 2
			// means seconds of arc. Only trace 0 is checked, so that one value decides for the
			// whole file.
			int coordUnit = segyLoader.GetTraceHeaderValue(0, 89, 2);
            ConvertFromSecondsOfArc = (coordUnit == 2);

			// For seconds-of-arc files the spatial reference is set to WKID 4326 (WGS 84
			// geographic). Other units leave SpatialRef as it was before this file was loaded.
			if (ConvertFromSecondsOfArc)
			{
				SpatialReference loc_sr = SpatialReferenceBuilder.CreateSpatialReference(4326);
				SpatialRef = loc_sr;
			}

			// The raw textual header is kept in rawTextHeader and tested for EBCDIC; anything not
			// detected as EBCDIC is decoded as UTF-8 before being split into display lines.
			rawTextHeader = segyLoader.GetRawTextualHeader();
			this.TextualEncoding
			= SeismicFeatureClassUtils.IsEbcdic(rawTextHeader) ?
			CharacterEncoding.EBCDIC :
			CharacterEncoding.Utf8;

			var textural_header_decoded = EncodeTextualFileHeader(rawTextHeader, TextualEncoding);
			textural_header_decoded = SplitTextualHeader(textural_header_decoded);
			TextualHeader = textural_header_decoded;
            // The viewer counts traces from 1, so the range runs from 1 to the trace count; for a
            // file of 500 traces MinTrace is 1 and both MaxTrace and the count text are 500.
            MinTrace      = 1;
            MaxTrace      = (long)this.segyLoader.GetTraceCount();
            CurrentTrace  = 1;
            ViewTraceMin  = Convert.ToString(MinTrace);
            ViewTraceMax  = Convert.ToString(MaxTrace);
            ViewTraceCount = Convert.ToString(MaxTrace);

            UpdateBinaryHeadersFromFile();

            // The trace header list is emptied before the tables are rebuilt so rows from the
            // previous file do not remain.
            TraceHeaders = [];
            updateTraceHeaderTables();
		}

        // ── Pane state ─────────────────────────────────────────────────────

        public override CIMView ViewState
        {
            // Stamps the pane's current InstanceID into the cached view definition each time it is
            // read, so the returned state carries this pane's instance.
            get
            {
                _cimView.InstanceID = (int)InstanceID;
                return _cimView;
            }
        }

        protected override async Task InitializeAsync()
        {
            // A restored view carries its map in the MAPURI view property, and the map is attached
            // before base initialization runs. A missing or non-string value is passed on as null.
            if (((CIMGenericView)_cimView).ViewProperties != null)
            {
                string? mapUri = ((CIMGenericView)_cimView).ViewProperties["MAPURI"] as string;
                await SetMapURI(mapUri);
            }

            await base.InitializeAsync();
        }

        protected override async Task UninitializeAsync()
        {
            // Only forwards to the base class; nothing is released here.
            await base.UninitializeAsync();
        }

        // ── Scalar combos ──────────────────────────────────────────────────

        public int SeismicDirectionInViewer
        {
            get => seismic_direction_in_viewer;
            set => SetProperty(ref seismic_direction_in_viewer, value);
        }

        public int DelayRecTimeScalarIndexInViewer
        {
            get => delay_rec_time_scalar_in_viewer_index;
            set
            {
                // Index 2 is the Value method, so the flag bound to the manual scalar field turns
                // on only for that choice.
                SetProperty(ref delay_rec_time_scalar_in_viewer_index, value);
                DelayRecTimeScalarIndexInViewerIsValue = (delay_rec_time_scalar_in_viewer_index == 2);
            }
        }

        public int ElevationScalarComboIndex
        {
            get => elevationScalarComboIndex;
            set
            {
                SetProperty(ref elevationScalarComboIndex, value);
                // Choosing Byte Pos (index 1) copies the header scalar of the trace under the
                // mouse into the stored value; SampleViewerMouseTrace counts from 1, hence the
                // minus one. The stored copy is what the Value method returns if the user switches
                // to it before typing a number.
                if (ElevationScalarComboIndex == 1 && segyLoader != null)
                {
                    int bytePos   = Segy.TraceHeaderFields.ElevationScalar.ByteLocation;
                    int fieldWidth = (int)Segy.TraceHeaderFields.ElevationScalar.FieldWidth;
                    double val = segyLoader.GetTraceHeaderValue(SampleViewerMouseTrace - 1, bytePos, fieldWidth);
                    ElevationScalar = val;
                }

                // Notify both ElevationScalar* so the numeric field's editability always tracks
                // the combo selection.
                this.NotifyPropertyChanged(nameof(ElevationScalarValueFieldIsReadOnly));
                this.NotifyPropertyChanged(nameof(ElevationScalarValueFieldIsEnabled));
            }
        }

        /// <summary>
        /// Maps the scalar combo indices 0, 1 and 2 to no scaling, a value read from a trace header
        /// byte, or a value typed by the user.
        /// </summary>
        internal enum TRACE_OFFSET_SCALAR_METHOD
        {
            None = 0,
            Byte_Pos = 1,
            Value = 2
        }

        /// <summary>
        /// Any index outside 0–2, such as -1 when the combo has no selection, is treated as
        /// Byte_Pos.
        /// </summary>
        private TRACE_OFFSET_SCALAR_METHOD DelayRecTimeScalarMethod()
        {
            switch (DelayRecTimeScalarIndexInViewer)
            {
                case 0: { return TRACE_OFFSET_SCALAR_METHOD.None; }
                case 1: { return TRACE_OFFSET_SCALAR_METHOD.Byte_Pos; }
                case 2: { return TRACE_OFFSET_SCALAR_METHOD.Value; }
            }

            return TRACE_OFFSET_SCALAR_METHOD.Byte_Pos;
        }

        public double DelayRecTimeScalarValue
        {
            get
            {
                // None yields a neutral factor of 1.0 so callers can multiply unconditionally.
                if (DelayRecTimeScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.None)
                {
                    return 1.0;
                }

                if (DelayRecTimeScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.Value)
                {
                    return delay_rec_time_scalar; // Use the value specified in the textbox
                }

                // Byte_Pos reads the header's time scalar for the trace under the mouse and
                // returns it raw, so a negative value is not turned into a divisor here. Without a
                // loaded file it falls back to 1.0.
                if (DelayRecTimeScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.Byte_Pos)
                {
                    if (segyLoader == null)
                    {
                        return 1.0;
                    }

                    int bytePos = Segy.TraceHeaderFields.TimeScalar.ByteLocation;
                    int fieldWidth = (int)Segy.TraceHeaderFields.TimeScalar.FieldWidth;

                    double scalar =
                        segyLoader.GetTraceHeaderValue(SampleViewerMouseTrace - 1, bytePos, fieldWidth);

                    return scalar;
                }
                return delay_rec_time_scalar;
            }
            set
            {
                // The viewer is only redrawn when delay recording time is being applied; otherwise
                // the new value is just stored.
                SetProperty(ref delay_rec_time_scalar, value);
                if (ApplyDelayRectimeChecked)
                {
                    TriggerSamplesViewerUpdate();
                }
            }
        }

        public bool DelayRecTimeScalarIndexInViewerIsValue
        {
            get => delay_rec_time_scalar_in_viewer_index_is_value;
            set => SetProperty(ref delay_rec_time_scalar_in_viewer_index_is_value, value);
        }

        // True when the user cannot edit the manual Elevation Scalar value field
        // (only editable for the "Value" method; read-only otherwise).
        public bool ElevationScalarValueFieldIsReadOnly
            => ElevationScalarComboIndex != 2; // 2 == TRACE_OFFSET_SCALAR_METHOD.Value

        // True whenever a real scalar method is selected (Byte Pos or Value),
        // i.e., whenever the value textbox should be enabled at all.
        public bool ElevationScalarValueFieldIsEnabled
            => ElevationScalarComboIndex != 0; // 0 == TRACE_OFFSET_SCALAR_METHOD.None

        /// <summary>
        /// Same index mapping and Byte_Pos fallback as DelayRecTimeScalarMethod, but driven by the
        /// elevation combo.
        /// </summary>
        private TRACE_OFFSET_SCALAR_METHOD ElevationScalarMethod()
        {
            switch (ElevationScalarComboIndex)
            {
                case 0: { return TRACE_OFFSET_SCALAR_METHOD.None; }
                case 1: { return TRACE_OFFSET_SCALAR_METHOD.Byte_Pos; }
                case 2: { return TRACE_OFFSET_SCALAR_METHOD.Value; }
            }

            return TRACE_OFFSET_SCALAR_METHOD.Byte_Pos;
        }

        /// <summary>
        /// Returns the elevation scalar as the pane shows it: 1.0 for None, the typed value for
        /// Value, and the raw header value of the mouse trace for Byte_Pos. Unlike
        /// CalculatedElevationScalar, a negative header value is returned as is, and setting the
        /// property only stores the typed value.
        /// </summary>
        public double ElevationScalar
        {
            get
            {
                if (ElevationScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.None)
                {
                    return 1.0;
                }

                if (ElevationScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.Value)
                {
                    return elevation_scalar; // Use the value specified in the textbox
                }

                if (ElevationScalarMethod() == TRACE_OFFSET_SCALAR_METHOD.Byte_Pos)
                {
                    if (segyLoader == null)
                    {
                        return 1.0;
                    }

                    int bytePos = Segy.TraceHeaderFields.ElevationScalar.ByteLocation;
                    int fieldWidth = (int)Segy.TraceHeaderFields.ElevationScalar.FieldWidth;

                    double scalar =
                        segyLoader.GetTraceHeaderValue(SampleViewerMouseTrace - 1, bytePos,
                                                        fieldWidth);

                    return scalar;
                }

                return elevation_scalar;
            }
            set
            {
                SetProperty(ref elevation_scalar, value);
            }
        }

        /// <summary>
        /// Gives the multiplier to apply for a given trace, unlike ElevationScalar which always
        /// reads the mouse trace. The trace index goes to the reader unchanged, with no 1-based
        /// adjustment. Indices outside 0–2 give 1.0 here, whereas ElevationScalarMethod treats them
        /// as Byte_Pos.
        /// </summary>
        private double CalculatedElevationScalar(long trace)
        {
            if (ElevationScalarComboIndex == 0)
            {
                return 1.0;
            }
            else if (ElevationScalarComboIndex == 1)
            {
                if (segyLoader == null)
                    return 1.0;

                int bytePos = Segy.TraceHeaderFields.ElevationScalar.ByteLocation;
                int fieldWidth = (int)Segy.TraceHeaderFields.ElevationScalar.FieldWidth;

                double scalar =
                    segyLoader.GetTraceHeaderValue(trace, bytePos, fieldWidth);
                // A negative header scalar means "divide by", so -100 becomes 0.01. Positive
                // values are used as they are, and 0 means unscaled, giving 1.
                if (scalar < 0.0)
                    scalar = 1.0 / -scalar;
                else if (scalar == 0.0)
                    scalar = 1.0;

                return scalar;
            }
            else if (ElevationScalarComboIndex == 2)
            {
                // The Value method returns the typed number directly; it is not converted the way
                // a negative header value is.
                return ElevationScalar;
            }

            return 1.0;
        }

        public string SampleIntervalUnitIndexInViewer
        {
            get => sample_interval_unit_in_viewer_index;
            set
            {
                // Stored as a string index; SampleViewerSampleIntervalUnit parses it into a
                // VerticalUnit, and the notified properties derive from that unit.
                SetProperty(ref sample_interval_unit_in_viewer_index, value);
                // Update the dependent properties
                NotifyPropertyChanged(nameof(StdSampleIntervalUnit));
                NotifyPropertyChanged(nameof(TimeOffsetIsEnabled));
                NotifyPropertyChanged(nameof(CurrentDomainName));
            }
        }

        public int ColorTableSelectorIndex
        {
            get => color_table_selector_index;
            set
            {
                SetProperty(ref color_table_selector_index, value);
                // Loaded samples are redrawn with the new table. Either way the timestamp is updated
                // so views depending on the colour table refresh.
                if (SamplesAreLoaded)
                    UpdateFromSampleRangeChange();
                else
                    UpdateDataModifiedTimeStamp();
            }
        }

        public Mat GetCurrentLUT
        {
            get
            {
                // The selector index must be a valid position in ContinuousColorTables; the LUT is
                // looked up by that entry's LUTName each time the property is read.
                int lut_idx = ColorTableSelectorIndex;
                return OpenCVLUT.GetLUT(ContinuousColorTables[lut_idx].LUTName);
            }
        }

        private double GetSoundVelocity()
        {
            return SoundVelocity;
        }

        // ── Enums ──────────────────────────────────────────────────────────

        public enum SAMPLES_LOAD_STATE { NOT_LOADED, D2, D3 };
        /// <summary>
        /// Byte order names used by the pane; UpdateFromFileChange maps them onto the reader's
        /// Endian values.
        /// </summary>
        public enum EndianName { Big, Little };

        /// <summary>
        /// Explicit values fix each coordinate source choice to a stable number from 0 to 3.
        /// </summary>
        public enum CoordinateBytePosition
        {
            Source   = 0,
            Group    = 1,
            Ensemble = 2,
            Other    = 3
        };

        // ── Static helpers ─────────────────────────────

        public static SeismicZDomain GetZDomain(VerticalUnit unit)
        {
            // Only Meters, Kilometers and Kilofeet count as depth; every other unit, including
            // Frames, falls to Time.
            switch (unit)
            {
                case VerticalUnit.Meters       : return SeismicZDomain.Depth;
                case VerticalUnit.Kilometers   : return SeismicZDomain.Depth;
                case VerticalUnit.Kilofeet     : return SeismicZDomain.Depth;
                default                        : return SeismicZDomain.Time;
            }
        }

        public SeismicZDomain ZDomain
        {
            get
            {
                // Derived on each read from the viewer's sample interval unit, so it changes as
                // soon as the unit index changes.
                return GetZDomain(SampleViewerSampleIntervalUnit());
            }
        }

        public bool DomainIsTime()
        {
            return ZDomain == SeismicZDomain.Time;
        }

        public bool DomainIsDepth()
        {
            return ZDomain == SeismicZDomain.Depth;
        }

        internal VerticalUnit SampleViewerSampleIntervalUnit()
        {
            // Seconds is the default, so an index outside "0"–"7", or a null index, yields Seconds
            // and therefore the Time domain. For example "6" gives Kilometers, which GetZDomain
            // classifies as Depth.
            VerticalUnit ret = VerticalUnit.Seconds;
            if (SampleIntervalUnitIndexInViewer == "0") { ret = VerticalUnit.Microseconds; }
            if (SampleIntervalUnitIndexInViewer == "1") { ret = VerticalUnit.Milliseconds; }
            if (SampleIntervalUnitIndexInViewer == "2") { ret = VerticalUnit.Seconds; }
            if (SampleIntervalUnitIndexInViewer == "3") { ret = VerticalUnit.Kiloseconds; }
            if (SampleIntervalUnitIndexInViewer == "4") { ret = VerticalUnit.Frames; }
            if (SampleIntervalUnitIndexInViewer == "5") { ret = VerticalUnit.Meters; }
            if (SampleIntervalUnitIndexInViewer == "6") { ret = VerticalUnit.Kilometers; }
            if (SampleIntervalUnitIndexInViewer == "7") { ret = VerticalUnit.Kilofeet; }
            return ret;
        }

        /// <summary>
        /// Guesses 2D or 3D from the inline and crossline numbers at bytes 189 and 193 of the first
        /// and last trace headers: a positive sum of the four values returns 3, anything else
        /// returns 2. For example, a line whose four values are all zero sums to 0 and returns 2.
        /// The last trace index is NumberOfTraces() - 1, so an empty file asks for trace -1.
        /// </summary>
        public static int TrySeismicDimension(ISeismicDataAccessor segyloader)
        {
            int byte_iline = 189; // inline number
            int byte_xline  = 193; // crossline number

            long trace_no = 0;
            int start_iline = segyloader.GetTraceHeaderValue(trace_no, byte_iline, 4);
            int start_xline = segyloader.GetTraceHeaderValue(trace_no, byte_xline, 4);

            trace_no = segyloader.NumberOfTraces() - 1;
            int end_iline = segyloader.GetTraceHeaderValue(trace_no, byte_iline, 4);
            int end_xline = segyloader.GetTraceHeaderValue(trace_no, byte_xline, 4);

            int total_summary = start_iline + end_iline + start_xline + end_xline;
            if (total_summary > 0)
                return 3;
            return 2;
        }

        /// <summary>
        /// Imports each SEG-Y path as one new row of the feature class. Per file it can write the
        /// samples as a raster in target_folder, then records binary header fields, the sample
        /// interval in milliseconds or meters, the shotpoint range and a polyline through all trace
        /// coordinates. Every row is marked as 2D, whatever the file holds.
        /// </summary>
        internal static Task SEGY_2D_3D_ImportFiles(
            bool         import_samples,
            string       target_folder,
            RasterFormat raster_format,
            bool         clip_range,
            double       z_score_min,
            double       z_score_max,
            Mat          lut,
            string[]          segy_filepaths,
            string            feature_class,
			VerticalUnit        sample_interval_unit,
            /* Gather/Scan settings */
            int       shotpoint_byte_pos,
            int       x_coord_pos,
            int       y_coord_pos,
			CoordinateFormat xCoordFormat,
            bool      override_scalar,
            double       scalar_override_value,
			CoordinateFormat yCoordFormat,
            bool      little_endian,
            bool      convertFromSecsOfArc,
            ILogger   logger,
            IProgressValueCounter progressCounter)
        {
            // The task is returned, so this method returns before any file is imported and the
            // caller learns of a failure by awaiting it. Geodatabase, feature class and row calls
            // must run on the QueuedTask thread.
            return QueuedTask.Run(() =>
            {
                // The parent directory of feature_class is opened as the file geodatabase and its
                // last path segment as the feature class name.
                string featClassFolder = Path.GetDirectoryName(feature_class);
                string featClassName = Path.GetFileName(feature_class);
                using (var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(featClassFolder))))
                {
                    using (FeatureClass featureClass = gdb.OpenDataset<FeatureClass>(featClassName))
                    {
                        ArcGIS.Core.Data.FeatureClassDefinition fcDef = featureClass.GetDefinition();

                        // n_filepaths and n_processed drive the progress percentage reported after
                        // each stored row.
                        int n_filepaths = segy_filepaths.Length;
                        ulong n_processed = 0;

                        foreach (string filepath in segy_filepaths)
                        {
                           logger.LogTrace($"Importing {filepath}");
                            // Each file gets its own reader, opened with the caller's byte order
                            // and disposed before the next file; segyStream wraps it in the
                            // ISeismicDataAccessor interface that the helper methods take.
                            using (var segyLoader = new SegyLoader(filepath, little_endian)) {
                                ISeismicDataAccessor segyStream = new SEGYLoaderHelper(segyLoader);

                            string featureName = Path.GetFileName(filepath);
                            string raster_name = Path.GetFileNameWithoutExtension(filepath);

                                using (RowBuffer rowBuffer = featureClass.CreateRowBuffer())
                                {
                                    // The raster is written before any other row field is set, and
                                    // its statistics go into the same row buffer. Its name is
                                    // derived from the SEG-Y path, target folder and format, and
                                    // the same derivation is repeated later for the URL field.
                                    if (import_samples)
                                    {
                                        using (var samples = import_samples ? OpenCVUtils.MatFromSEGYSamples(segyStream) : new Mat())
                                        {
                                            string samples_file = SEGYScannerViewModel.SEGYFilenameToRasterFilename(filepath, target_folder, raster_format);
                                            using (var prepSamples = OpenCVUtils.PrepareImageFile(samples, samples_file, clip_range, z_score_min, z_score_max, lut))
                                            {
                                                Cv2.ImWrite(samples_file, prepSamples);

                                                WriteSamplesStats(prepSamples, rowBuffer);
                                            }
                                        }
                                    }
                                    // Fixed identification values: schema version 4 and dimension
                                    // "2" are written for every imported file.
                                    rowBuffer["SchemaVersion"] = 4L; // 2D
                                    rowBuffer["Dimension"] = "2"; // determines presence of shotpoints
                                    rowBuffer["Name"] = raster_name;
                                    // FileInfo.Length and 1048576L are both long, so the division
                                    // truncates before rounding: a 5,000,000-byte file gives 4,
                                    // and the rounding leaves it at 4.
                                    double filesizeMb = new FileInfo(filepath).Length / 1048576L;
                                    filesizeMb = Convert.ToInt32(Math.Round(filesizeMb));
                                    rowBuffer["Filesize_MB"] = filesizeMb;
                                    rowBuffer["SEGYFile"] = featureName;
                                    string textHeader = segyStream.GetTextualHeader();
                                    rowBuffer["TextualFileHeader"] = textHeader;
                                    rowBuffer["Droid"] = Guid.NewGuid().ToString();
                                    rowBuffer["LastModified"] = System.DateTime.Now.ToString();

                                    // Convert from the current unit to the standard unit (milliseconds for time, meters for depth).
                                    double sampInterval =
                                    segyStream.GetBinaryHeaderValue(3217, 2); // byte 3217 Sample Interval
                                    double origSampInterval = segyStream.GetBinaryHeaderValue(3219, 2); // byte 3219 Orig sample interval

                                    // The header intervals are taken to be in the caller's
                                    // sample_interval_unit, not in a unit read from the file. For
                                    // example 4000 with Microseconds becomes 4 ms in the Time
                                    // branch, while a depth unit such as Kilometers sends both
                                    // values to the Depth branch in meters.
                                    VerticalUnit currentUnit = sample_interval_unit;
                                    SeismicZDomain domain = GetZDomain(currentUnit);
                                    if (domain == SeismicZDomain.Time)
                                    {
                                        double ms_sampInterval = UnitConversions.ConvertFromTo(
                                            sampInterval,
                                            currentUnit,
                                            VerticalUnit.Milliseconds
                                        );
                                        double ms_origSampInterval = UnitConversions.ConvertFromTo(
                                            origSampInterval,
                                            currentUnit,
                                            VerticalUnit.Milliseconds
                                        );
                                        rowBuffer["SeismicZDomain"] = "Time";
                                        rowBuffer["SeismicZUnit"] = "ms";
                                        rowBuffer["SampleInterval"] = ms_sampInterval;
                                        rowBuffer["OrigSampleInterval"] = ms_origSampInterval;
                                    }
                                    else 
                                    {
                                        double ms_sampInterval = UnitConversions.ConvertFromTo(
                                            sampInterval,
                                            currentUnit,
                                            VerticalUnit.Meters
                                        );
                                        double ms_origSampInterval = UnitConversions.ConvertFromTo(
                                            origSampInterval,
                                            currentUnit,
                                            VerticalUnit.Meters
                                        );
                                        rowBuffer["SeismicZDomain"] = "Depth";
                                        rowBuffer["SeismicZUnit"] = "m";
                                        rowBuffer["SampleInterval"] = ms_sampInterval;
                                        rowBuffer["OrigSampleInterval"] = ms_origSampInterval;
                                    }

                                    // Binary Header Values

                                    //3201	4	Job ID number              JobIdNo
                                    rowBuffer["JobIdNo"] = segyStream.GetBinaryHeaderValue(3201, 4);

                                    //3205	4	Line number(Optional)      LineNo
                                    rowBuffer["LineNo"] = segyStream.GetBinaryHeaderValue(3205, 4);

                                    //3209	4	Reel Number(Optional)      ReelNo
                                    rowBuffer["ReelNo"] = segyStream.GetBinaryHeaderValue(3209, 4);

                                    //3213	2	Number of Data Traces Per Record    NoOfDataTracesPerRec
                                    rowBuffer["NoOfDataTracesPerRec"] = segyStream.GetBinaryHeaderValue(3213, 2);

                                    //3215	2	Number of Auxiliary Traces Per Record   NoOfAuxTracesPerRec
                                    rowBuffer["NoOfAuxTracesPerRec"] = segyStream.GetBinaryHeaderValue(3215, 2);

                                    //3221	2	Number of samples per Trace Per Record   NoOfSamplesPerTrace
                                    rowBuffer["NoOfSamplesPerTrace"] = segyStream.GetBinaryHeaderValue(3221, 2);

                                    //3223	2	Number of samples per trace for original field recording   OrigNoOfSamples
                                    rowBuffer["OrigNoOfSamples"] = segyStream.GetBinaryHeaderValue(3223, 2);

                                    //3225	2	Data sample format code.    DataSampleFormatCode
                                    rowBuffer["DataSampleFormatCode"] = segyStream.GetBinaryHeaderValue(3225, 2);

                                    //3227	2	Ensemble fold    CdpFold
                                    rowBuffer["CdpFold"] = segyStream.GetBinaryHeaderValue(3227, 2);

                                    //3229	2	Trace sorting code    TraceSortingCode
                                    rowBuffer["TraceSortingCode"] = segyStream.GetBinaryHeaderValue(3229, 2);

                                    // The trace count comes from the reader, not from the binary
                                    // header fields above.
                                    rowBuffer["NoOfTraces"] = segyStream.NumberOfTraces();

                                    // Number of invalid traces
                                    long fold = GetTraceSortingCodes(segyStream).Where(t => t == 2).Count();
                                    // The stored count is the number of entries equal to 2 among
                                    // the values returned by GetTraceSortingCodes.
                                    rowBuffer["NoOfInvalidTraces"] = fold;

                                    // Delay recording time is not read from the file; every row
                                    // stores 0.
                                    rowBuffer["DelayRecTime"] = 0;

                                    // Shotpoint
                                    int position = shotpoint_byte_pos;
                                    // One 4-byte value per trace is read from the caller's
                                    // shotpoint byte position and copied to doubles so scaling can
                                    // produce fractions.
                                    int[] sp_trace_value =
                                        GetAllTraceHeaderValuesInFile(segyStream, position, 4);
                                    double[] sp =
                                        sp_trace_value.Select(sp => (double)sp).ToArray();

                                    // Position 197 is treated as the SEG-Y shotpoint field, whose
                                    // 2-byte scalar sits at byte 201. A scalar above 1 multiplies,
                                    // a negative one divides by its magnitude, and 0 or 1 leaves
                                    // the value unchanged: 12345 with -10 gives 1234.5, and with
                                    // 10 gives 123450.
                                    if (shotpoint_byte_pos == 197 )
                                    {
                                        // Apply the trace header scalar to the shotpoints
                                        var scalar =
                                        GetAllTraceHeaderValuesInFile(segyStream, 201, 2);
                                        var traceCount = segyStream.NumberOfTraces();
                                        for (long i = 0; i < traceCount; i++)
                                        {
                                            // Adding support for unscaled shotpoints
                                            int scale = scalar[i];
                                            if (scale > 1)
                                            {
                                                sp[i] = sp[i] * scale;
                                            }
                                            if (scale < 0)
                                            {
                                                sp[i] = sp[i] / -scale;
                                            }
                                        }

                                        // Min and Max throw if the array is empty. SpStep is the
                                        // difference between the first two traces only, so it is
                                        // negative for decreasing shotpoints and does not reflect
                                        // spacing further along the line.
                                        var spMin = sp.Min();
                                        var spMax = sp.Max();
                                        rowBuffer["SpMin"] = spMin;
                                        rowBuffer["SpMax"] = spMax;
                                        if (sp.Length >= 2)
                                        {
                                            double spStep = sp[1] - sp[0];
                                            rowBuffer["SpStep"] = spStep;
                                        }
                                    }
                                    else
                                    {
                                        // Other byte positions are used unscaled, and the range
                                        // and step are stored as integers.
                                        var spMin = sp_trace_value.Min();
                                        var spMax = sp_trace_value.Max();
                                        rowBuffer["SpMin"] = spMin;
                                        rowBuffer["SpMax"] = spMax;
                                        if (sp_trace_value.Length >= 2)
                                        {
                                            int spStep = sp_trace_value[1] - sp_trace_value[0];
                                            rowBuffer["SpStep"] = spStep;
                                        }
                                    }

                                    // Samples Path
                                    if (import_samples)
                                    {
                                        // The raster path is turned into an absolute file URI for
                                        // the URL field; it is set only when samples were
                                        // imported, so rows without rasters leave URL unset.
                                        var sampFilename = SEGYScannerViewModel.SEGYFilenameToRasterFilename(filepath, target_folder, raster_format);
                                        Uri uri = new Uri(sampFilename);
                                        string samplesPath = uri.AbsoluteUri;
                                        rowBuffer["URL"] = samplesPath;
                                    }

                                    // Import Trace Coordinates
                                    int trace_x_coord_pos = x_coord_pos;
                                    int trace_y_coord_pos = y_coord_pos;

							        long numberOfTraces = segyStream.NumberOfTraces();
                                    List<Coordinate3D> coordinates_list = new List<Coordinate3D>();
                                    for (long trace_no = 0; trace_no < numberOfTraces; trace_no++)
                                    {
                                        var x_coord =
                                            ReadCoordinateValueStatic(segyStream, trace_no, trace_x_coord_pos,
                                                xCoordFormat, useTraceHeaderScaler: !override_scalar, overrideScaler: override_scalar, scalar_override_value);
                                            var y_coord =
                                            ReadCoordinateValueStatic(segyStream, trace_no, trace_y_coord_pos,
                                                yCoordFormat, useTraceHeaderScaler: !override_scalar, overrideScaler: override_scalar, scalar_override_value);
                                        // Only coordinates in the ION_ARC format are divided by
                                        // 3600, and only when the caller asks for the conversion;
                                        // 36000 seconds of arc becomes 10 degrees.
                                        if ((convertFromSecsOfArc) && (xCoordFormat == CoordinateFormat.ION_ARC))
                                        {
                                            x_coord = x_coord / 3600.0; // ION secs-of-arc to degrees.
                                        }
                                        if ((convertFromSecsOfArc) && (yCoordFormat == CoordinateFormat.ION_ARC))
                                        {
                                            y_coord = y_coord / 3600.0; // ION secs-of-arc to degrees.
                                        }
                                        // Z is always 0; the polyline is built with Z enabled, so
                                        // each vertex carries a zero elevation.
                                        Coordinate3D point_in = new Coordinate3D(x_coord, y_coord, 0);
                                        coordinates_list.Add(point_in);
                                    }

                                    // Set geometry
                                    PolylineBuilder polylineBuilder = new PolylineBuilder(
                                        fcDef.GetSpatialReference()) {
                                        HasZ = true, HasM = false
                                    };
                                    // All traces form a single part in trace order, taken as being
                                    // in the feature class's spatial reference; the coordinates
                                    // are not reprojected here.
                                    polylineBuilder.AddPart(coordinates_list);
                                    Polyline polyline = polylineBuilder.ToGeometry();
                                    rowBuffer[fcDef.GetShapeField()] = polyline;

                                    // Add the new row to the featureclass.
                                    featureClass.CreateRow(rowBuffer).Store();

                                    //Show progress
                                    n_processed++;
                                    // Progress is the percentage of files finished: after the
                                    // third of four files it is 75. Each file's row is created
                                    // before the next file is opened, so if a later file throws,
                                    // rows already created for earlier files are not removed by
                                    // this method.
                                    double progress = 100.0 * n_processed / n_filepaths;

                                    progressCounter.SetProgress(progress);
                                }
                            }
                        }
                    }
                }
            });
        }
    }
}
