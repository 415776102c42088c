/*
 * Holds the state of a SEG-Y scanner pane: the reader of the open file, its decoded headers, a
 * trace-header table browsed one trace at a time, map preview settings, a samples viewer with its
 * histogram and sample range, vertical offset settings and import settings. Most members are
 * properties that store a backing field through SetProperty and then notify any properties
 * computed from it. The constructor registers every trace header column with the filter and builds
 * the commands once. SetSEGYFilename closes any open reader before UpdateFromFileChange runs, and
 * CloseFile clears the samples viewer before it disposes the reader. Trace navigation keeps
 * CurrentTrace between MinTrace and MaxTrace, and changes to the sample range recolour the section
 * image through the chosen colour table.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using Cyvelio.GroundModel.Core.SegyScanner;
using Cyvelio.Models;
using Cyvelio.OpenCVUtilities;
using Cyvelio.SeismicDataAccessor;
using Cyvelio.UI.SegyScanner;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static Cyvelio.SEGYReader;

namespace Cyvelio
{
    /// <summary>
    /// The scanner pane's state: the open file and its reader, the header tables, the trace window,
    /// the samples viewer and the import settings, with the pane's creation and its commands.
    /// </summary>
    public partial class SEGYScannerViewModel
    {
        /// <summary>
        /// Used twice by Create: as the ViewType stored in the view state and as the ID passed to
        /// Panes.Create, so the two must stay the same.
        /// </summary>
        private const string _viewPaneID = "Cyvelio_SEGYScanner";

        /// <summary>How many traces the trace-header table shows at once.</summary>
        private const long TraceTableWindow = 100;

        #region Fields

        /// <summary>
        /// Resolved once when the pane is built; the Logger property and the import error path both
        /// write through it.
        /// </summary>
        private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();

        // The file and its reader.
        private string segy_filename;
        /// <summary>
        /// Stays null when SetSEGYFilename is called without a connection, which is its default.
        /// </summary>
        private ICloudConnectionConfig cloud_connection_config;
        /// <summary>
        /// Null while no file is open; almost every method that reads headers or traces checks it
        /// first and returns early on null.
        /// </summary>
        internal ISeismicDataAccessor segyLoader;
        private bool file_is_loaded;
        /// <summary>
        /// Starts as big-endian; the import passes whether it is little-endian.
        /// </summary>
        private EndianName endianess = EndianName.Big;
        /// <summary>
        /// The undecoded textual header bytes, kept so that a change of TextualEncoding can decode
        /// them again; CloseFile sets them to null, which turns that re-decoding off.
        /// </summary>
        private byte[] rawTextHeader;
        private CharacterEncoding textual_encoding = CharacterEncoding.EBCDIC;
        private string textual_header = string.Empty;
        /// <summary>
        /// Built once at construction from the binary header positions; only the row set is fixed
        /// here, not the values.
        /// </summary>
        private List<BinaryHeaderRow> binary_header_rows = CreateBinaryHeaderRows();

        // The trace-header table and its trace window (trace numbers are 1-based).
        private readonly SEGYFilter filter = new SEGYFilter();
        /// <summary>
        /// The constructor walks these columns and registers each column's byte position and width
        /// with the filter.
        /// </summary>
        private ObservableCollection<TraceHeaderColumn> _traceHeaderColumnsRows = CreateTraceHeaderColumns();
        private List<TraceHeader> trace_headers = new List<TraceHeader>();
        /// <summary>
        /// MinTrace, MaxTrace and CurrentTrace are all 1-based; CloseFile sets all three to 0, so 0
        /// stands for no open file.
        /// </summary>
        private long min_trace;
        private long max_trace;
        private long current_trace;
        /// <summary>
        /// The jump of the fast forward and backward steps; MaxTrace keeps it between 1 and
        /// TraceTableWindow, so it starts at the full window of 100.
        /// </summary>
        private long _sliderStep = TraceTableWindow;
        private bool apply_scalars;

        // Map preview of the trace positions.
        private MapView map_view;
        private SpatialReference spatial_ref;
        /// <summary>
        /// Readonly and set only in the constructor, where it is given a callback for the map view.
        /// </summary>
        private readonly MapOverlayPainter mapOverlayPainter;
        private bool _map_view_enabled;
        private bool _CoordXFieldIsReadonly = true;
        private bool _CoordYFieldIsReadonly = true;
        private int view_coordinate_x_byte_position_selector = 2;
        private int view_coordinate_y_byte_position_selector = 2;
        /// <summary>
        /// The default coordinate byte positions are the ensemble midpoint X and Y fields of the
        /// trace header.
        /// </summary>
        private int view_coordinate_x_byte_position = (int)SEGYPos.XCoordinateOfEnsembleMidpoint;
        private int view_coordinate_y_byte_position = (int)SEGYPos.YCoordinateOfEnsembleMidpoint;
        private CoordinateFormat x_coordinate_format = CoordinateFormat.Integer;
        private CoordinateFormat y_coordinate_format = CoordinateFormat.Integer;
        /// <summary>
        /// Scalar override and scalar application both start enabled.
        /// </summary>
        private bool scalar_override_enabled = true;
        private bool apply_scalars_enabled = true;
        private bool apply_map_preview_scaler_override;
        /// <summary>
        /// 1.0 leaves coordinates unchanged when the override is used.
        /// </summary>
        private double map_preview_scaler_override = 1.0;
        private bool convertFromSecondsOfArc_;
        /// <summary>
        /// The trace step, range and count strings all start as "1".
        /// </summary>
        private string view_trace_step = "1";
        private string view_trace_min = "1";
        private string view_trace_max = "1";
        private string view_number_of_traces = "1";

        // Scan tab.
        private int scan_info_dimension_index = 2;
        /// <summary>
        /// The scan reads inline and crossline numbers from their standard trace header positions
        /// unless these are changed.
        /// </summary>
        private int scan_info_inline_byteposition = (int)SEGYPos.InlineNumber;
        private int scan_info_crossline_byteposition = (int)SEGYPos.CrosslineNumber;
        private string scan_info_text = string.Empty;
        private bool scan_validated;
        /// <summary>
        /// Readonly message text; it asks for the 2D or 3D choice before samples can be loaded.
        /// </summary>
        private readonly string dim_request_string = "Choose whether the file holds 2D or 3D data before loading its samples.";

        // Samples viewer.
        private ISeismicData seismic_data;
        private Seismic2DLine seismic_2d_line;
        /// <summary>
        /// Internal rather than private, so other code in the assembly can reach the loaded volume.
        /// </summary>
        internal Seismic3DVolume seismic_3d_volume;
        /// <summary>
        /// NOT_LOADED is the value that makes SamplesAreLoaded false.
        /// </summary>
        private SAMPLES_LOAD_STATE samples_load_state = SAMPLES_LOAD_STATE.NOT_LOADED;
        private bool samples_can_be_loaded;
        private bool samples_progress_visible;
        /// <summary>
        /// The browse button starts enabled.
        /// </summary>
        private bool browse_button_enabled = true;
        private int number_of_inlines;
        private int inline_slider_value;
        /// <summary>
        /// One readonly Mat reused for the whole pane: the section samples that
        /// UpdateFromSampleRangeChange clamps and scales to 8 bits, so it is filled in place rather
        /// than replaced.
        /// </summary>
        private readonly Mat seismic_image = new Mat();
        private ImageSource seismic_image_source;
        private ImageBrush seismic_image_brush;
        private int simpleintervalinfile;
        private int number_of_samples_in_trace;
        private double sample_interval_in_viewer;
        private string sample_interval_unit_in_viewer_index = "0";
        private int seismic_direction_in_viewer;
        private int color_table_selector_index;
        /// <summary>
        /// Filled on first read of ContinuousColorTables and kept after that.
        /// </summary>
        private List<ColorTableItem> continuous_color_tables;
        private int current_sample_scales = 2;
        private string samples_image_width = string.Empty;
        private long trigger_timestamp;

        // Histogram and sample range.
        private readonly IHistogramRenderer _histogramRenderer = new SegyHistogramRenderer();
        /// <summary>
        /// The histogram bitmap size in pixels: 256 wide and 200 high.
        /// </summary>
        private readonly int histogram_height_width = 256;
        private readonly int histogram_height_height = 200;
        /// <summary>
        /// Maps a sample value to an x pixel in the histogram; the min and max rulers are placed
        /// along this axis.
        /// </summary>
        private OpenCVUtils.LinearMapping sampleToHistogramXPixelMapper;
        private BitmapSource samples_histogram_image_source;
        private BitmapSource samples_histogram_image_source_adjusted;
        private LineGeometry histogram_line_min;
        private LineGeometry histogram_line_max;
        /// <summary>
        /// Statistics of the loaded samples; the zero-centred slider scales from the maximum, and
        /// SamplesContainZero compares the minimum and maximum with zero.
        /// </summary>
        private double sample_min;
        private double sample_max;
        private double sample_mean;
        private double sample_stddev;
        private double minimum_sample_range_slider_minimum;
        private double minimum_sample_range_slider_maximum;
        private double maximum_sample_range_slider_minimum;
        private double maximum_sample_range_slider_maximum;
        private double minimum_sample_range_slider_value;
        private double maximum_sample_range_slider_value;
        private double zero_centered_sample_range_slider_value;

        // Cursor read-out.
        private double sample_viewer_mouse_x;
        private double sample_viewer_mouse_y;
        private double sample_viewer_mouse_z;
        private string sample_viewer_mouse_z_string = string.Empty;
        private double sample_viewer_mouse_z_calculated_depth;
        private double sample_viewer_mouse_z_calculated_depth2;
        private long sample_viewer_mouse_trace;
        private int sample_viewer_mouse_in_file;
        private float sample_viewer_mouse_amp;
        private double VerticalTimeOffsetAtCursorPosition_;
        private double SampleTimeAtCursorPosition_;
        private double SampleViewerDepthOffsetAtCursorPosition_;
        private double delay_rec_time;

        // Vertical offsets: delay recording time, elevations and water column.
        private double soundVelocity = 1500.0;
        private bool apply_delay_rec_time_checked;
        private bool apply_depth_offsets_checked;
        /// <summary>
        /// Of the two trace start time modes, reading from the byte position starts on and the
        /// constant mode starts off.
        /// </summary>
        private bool trace_start_time_mode_is_byte_position = true;
        private bool trace_start_time_mode_is_constant;
        private double constant_trace_start_time;
        private bool constant_depth_offset_constant_is_checked;
        private double constant_depth;
        private double constant_vertical_offset_in_ms;
        /// <summary>
        /// The offset arrays start empty rather than null; ResetSamplesViewer sets the first three
        /// back to empty.
        /// </summary>
        private double[] VerticalTimeOffsetsInMS_ = Array.Empty<double>();
        private double[] VerticalDepthOffsetsInM_ = Array.Empty<double>();
        private int[] variable_vertical_offset_samples = Array.Empty<int>();
        private double[] depth_offset_depth_below_surface = Array.Empty<double>();
        private int elevationScalarComboIndex;
        /// <summary>
        /// Both scalars start at 1.0, which leaves values unscaled.
        /// </summary>
        private double elevation_scalar = 1.0;
        private int delay_rec_time_scalar_in_viewer_index;
        private bool delay_rec_time_scalar_in_viewer_index_is_value;
        private double delay_rec_time_scalar = 1.0;
        /// <summary>
        /// Each of the depth offset sources below is a pair: a flag for whether it is used and the
        /// offset value read for it.
        /// </summary>
        private bool UseElevationOfReceiverGroup_;
        private double DepthOffSet_ElevationOfReceiverGroup_;
        private bool UseSurfaceElevationAtSourceLocation_;
        private double DepthOffSet_SurfaceElevationAtSourceLocation_;
        private bool useSourceDepthBelowSurface;
        private double DepthOffSet_SourceDepthBelowSurface_;
        private bool UseSeismicDatumElevationAtReceiverGroup_;
        private double DepthOffSet_SeismicDatumElevationAtReceiverGroup_;
        private bool UseSeismicDatumElevationAtSource_;
        private double DepthOffSet_SeismicDatumElevationAtSource_;
        private bool UseWaterColumnHeightAtSourceLocation_;
        private double DepthOffSet_WaterColumnHeightAtSourceLocation_;
        private bool UseWaterColumnHeightAtReceiverGroupLocation_;
        private double DepthOffSet_WaterColumnHeightAtReceiverGroupLocation_;

        // Surfaces drawn over the section.
        private bool show_surface_intersections;
        /// <summary>
        /// Readonly: one provider for the life of the pane, supplying the intersections drawn over
        /// the section.
        /// </summary>
        private readonly ISurfaceIntersectionsProvider _surfaceIntersectionsProvider = new SurfaceIntersectionsProvider();
        private List<SurfaceIntersection> surface_intersections;

        // Import.
        private string segy_filename_import = string.Empty;
        private string segy_import_target_feature_class = string.Empty;
        private string segy_import_target_folder = string.Empty;
        /// <summary>
        /// Navigation import is on by default and sample image import off, so only the lines are
        /// written unless the user asks for images.
        /// </summary>
        private bool import_navigation = true;
        private bool import_samples;
        private RasterFormat import_raster_format = RasterFormat.PNG;
        private bool import_clip_range = true;
        /// <summary>
        /// Default clip range of two standard deviations either side of the mean.
        /// </summary>
        private double import_z_score_min = -2.0;
        private double import_z_score_max = 2.0;
        /// <summary>
        /// Defaults to the standard shotpoint number position in the trace header.
        /// </summary>
        private int import_shotpoint_byte_position = (int)SEGYPos.ShotpointNumber;
        private double import_progress;

        #endregion

        /// <summary>The host creates the pane from its DAML entry with the view state it saved.</summary>
        public SEGYScannerViewModel(CIMView view) : base(view)
        {
            // The painter gets a callback instead of the map view itself, so it sees the view that
            // Create assigns after the pane has been constructed and any later value too.
            mapOverlayPainter = new MapOverlayPainter(() => MapView);
            // The filter receives the columns in table order, each with its byte position and
            // width.
            foreach (var column in _traceHeaderColumnsRows)
                filter.AddFilter(column.Position, column.ByteCount);

            // Each command pairs an execute method with a can-execute check that the command
            // queries for its enabled state.
            LoadSamplesCommand = new RelayCommand(ExecuteLoadSamplesCommand, CanLoadSamplesCommand);
            RefreshSamplesViewerCommand = new RelayCommand(ExecuteRefreshSamplesViewerCommand, CanRefreshSamplesViewerCommand);
            GotoFirstSectionCommand = new RelayCommand(ExecuteGotoFirstSection, CanGotoFirstSection);
            GotoPreviousSectionCommand = new RelayCommand(ExecuteGotoPreviousSection, CanGotoPreviousSection);
            GotoNextSectionCommand = new RelayCommand(ExecuteGotoNextSection, CanGotoNextSection);
            GotoLastSectionCommand = new RelayCommand(ExecuteGotoLastSection, CanGotoLastSection);
            BrowseSpatialReferenceCommand = new RelayCommand(ExecuteBrowseSpatialReferenceCommand, CanBrowseSpatialReferenceCommand);
            BrowseImportTargetFeatureClassCommand = new RelayCommand(ExecuteBrowseImportTargetFeatureClass, CanBrowseImportTargetFeatureClass);
            BrowseImportSamplesTargetFolderCommand = new RelayCommand(ExecuteBrowseImportSamplesTargetFolderCommand, CanBrowseImportSamplesTargetFolderCommand);
            ImportCommand = new RelayCommand(ExecuteImportCommand, CanImportCommand);
        }

        #region Pane

        /// <summary>
        /// Opens a scanner pane on the map of this view; the map's URI is kept in the view state,
        /// so a reopened project finds the map again.
        /// </summary>
        public static SEGYScannerViewModel Create(MapView mapView)
        {
            // The map's URI is stored under the MAPURI key of the view properties, which is the
            // state the host keeps with the pane.
            var view = new CIMGenericView
            {
                ViewType = _viewPaneID,
                ViewProperties = new Dictionary<string, object> { ["MAPURI"] = mapView.Map.URI }
            };
            // The cast gives null if the created pane is not this view model; then no map view is
            // assigned and null is returned to the caller.
            var pane = FrameworkApplication.Panes.Create(_viewPaneID, new object[] { view }) as SEGYScannerViewModel;
            if (pane != null)
                pane.MapView = mapView;
            return pane;
        }

        /// <summary>The open scanner pane; null when none is open.</summary>
        public static SEGYScannerViewModel Instance => FrameworkApplication.Panes.OfType<SEGYScannerViewModel>().FirstOrDefault();

        /// <summary>The map view the scanner shows trace positions in.</summary>
        public MapView MapView
        {
            // The setter is private, so within this class only Create assigns the map view.
            get => map_view;
            private set => SetProperty(ref map_view, value);
        }

        /// <summary>
        /// Shorthand over the resolved logger.
        /// </summary>
        private ILogger Logger => _logger;

        #endregion

        #region File

        /// <summary>
        /// Opens a SEG-Y or VDS file, local or a cloud URL with its connection, and reads its
        /// headers. A file already open is closed first.
        /// </summary>
        public void SetSEGYFilename(string filename, ICloudConnectionConfig connectionConfig = null)
        {
            // Closing first disposes the previous reader and its loaded samples before a new file
            // replaces them.
            if (segyLoader != null)
                CloseFile();
            // The connection and the filename are both in place before UpdateFromFileChange runs.
            CloudConnectionConfig = connectionConfig;
            SEGYFilename = filename;
            UpdateFromFileChange();
        }

        /// <summary>Closes the reader of the open file and clears what was read from it.</summary>
        public void CloseFile()
        {
            // Runs before the reader is disposed, so the loaded line or volume is disposed and
            // cleared first.
            ResetSamplesViewer();
            // Disposed and then set to null so the null checks elsewhere treat the pane as having
            // no file.
            segyLoader?.Dispose();
            segyLoader = null;
            // Without the raw bytes, a later TextualEncoding change has nothing to decode.
            rawTextHeader = null;
            FileIsLoaded = false;
            TextualHeader = string.Empty;
            TraceHeaders = new List<TraceHeader>();
            // MaxTrace 0 also drops the fast step to 1, through the MaxTrace setter.
            MinTrace = 0;
            MaxTrace = 0;
            CurrentTrace = 0;
        }

        public string SEGYFilename
        {
            get => segy_filename;
            set => SetProperty(ref segy_filename, value);
        }

        public ICloudConnectionConfig CloudConnectionConfig
        {
            get => cloud_connection_config;
            set => SetProperty(ref cloud_connection_config, value);
        }

        public bool FileIsLoaded
        {
            get => file_is_loaded;
            set => SetProperty(ref file_is_loaded, value);
        }

        /// <summary>The byte order of the file; a reader that detects the other order sets it.</summary>
        public EndianName Endianess
        {
            get => endianess;
            set => SetProperty(ref endianess, value);
        }

        /// <summary>The encoding the textual header is shown in; changing it decodes the header again.</summary>
        public CharacterEncoding TextualEncoding
        {
            get => textual_encoding;
            set
            {
                // The new encoding is stored first, then the kept raw bytes are decoded with it
                // and split for display; with no raw bytes only the setting changes.
                SetProperty(ref textual_encoding, value);
                if (rawTextHeader != null)
                    TextualHeader = SplitTextualHeader(EncodeTextualFileHeader(rawTextHeader, value));
            }
        }

        public string TextualHeader
        {
            get => textual_header;
            set => SetProperty(ref textual_header, value);
        }

        public List<BinaryHeaderRow> BinaryHeaderRows
        {
            get => binary_header_rows;
            set => SetProperty(ref binary_header_rows, value);
        }

        /// <summary>One row per binary header field; the reader fills in the values.</summary>
        private static List<BinaryHeaderRow> CreateBinaryHeaderRows()
        {
            var rows = new List<BinaryHeaderRow>();
            // One row per value of the binary header position enum, in its declared order.
            foreach (BinaryHeaderPos pos in Enum.GetValues(typeof(BinaryHeaderPos)))
            {
                // The two one-byte revision fields are shown as the one two-byte revision number,
                // and the four-byte byte-order flag is not read with the two- and four-byte rule of
                // GetBinaryHeaderValue.
                if (pos == BinaryHeaderPos.MinorSegyFormatRevisionNumber || pos == BinaryHeaderPos.Endianess)
                    continue;
                // The enum value is the byte position itself, and the width follows from it:
                // positions up to 3212 are treated as four-byte fields, later ones as two-byte
                // fields; a position of 3205 would be described as bytes 3205-3208 and 3221 as
                // bytes 3221-3222.
                int position = (int)pos;
                int width = position <= 3212 ? 4 : 2;
                // Field and Description come from the split camel-case enum name; the value is
                // left for the reader to fill.
                rows.Add(new BinaryHeaderRow
                {
                    Field = SplitCamelCase(pos.ToString()),
                    Position = position,
                    Description = $"{SplitCamelCase(pos.ToString())}, bytes {position}-{position + width - 1} of the file."
                });
            }
            return rows;
        }

        #endregion

        #region Trace headers

        public List<TraceHeader> TraceHeaders
        {
            get => trace_headers;
            set => SetProperty(ref trace_headers, value);
        }

        public long MinTrace
        {
            get => min_trace;
            set => SetProperty(ref min_trace, value);
        }

        /// <summary>The last trace number; the trace table shows no more traces than the file has.</summary>
        public long MaxTrace
        {
            get => max_trace;
            set
            {
                // The new maximum is stored before the step is derived from it.
                SetProperty(ref max_trace, value);
                // The fast step is the window size capped by the file size and never below 1:
                // MaxTrace 5000 gives 100, 40 gives 40, and 0 gives 1.
                _sliderStep = Math.Max(1, Math.Min(TraceTableWindow, value));
                // NumberOfTracesInFile is computed rather than stored, so it is notified here.
                NotifyPropertyChanged(nameof(NumberOfTracesInFile));
            }
        }

        /// <summary>The trace the header table and the column values are shown for (1-based).</summary>
        public long CurrentTrace
        {
            get => current_trace;
            set => SetProperty(ref current_trace, value);
        }

        /// <summary>
        /// Asked of the reader on every read; 0 when no file is open.
        /// </summary>
        public long NumberOfTracesInFile => segyLoader?.GetTraceCount() ?? 0;

        /// <summary>Whether the coordinate, elevation and shotpoint scalars are applied to the shown values.</summary>
        public bool ApplyScalars
        {
            get => apply_scalars;
            set
            {
                // The flag is stored before the refresh so the value reads below see the new
                // setting; without a reader only the flag changes.
                SetProperty(ref apply_scalars, value);
                if (segyLoader != null)
                {
                    updateTraceColumnTableValues();
                    UpdateTraceTable();
                }
            }
        }

        /// <summary>Rebuilds the trace table window around the current trace and the column values.</summary>
        public void updateTraceHeaderTables()
        {
            // Does nothing without an open file or with no traces.
            if (segyLoader == null || MaxTrace < 1)
                return;
            // A trace number outside the range is pulled back to MinTrace or MaxTrace before the
            // table is rebuilt.
            CurrentTrace = Math.Clamp(CurrentTrace, MinTrace, MaxTrace);
            UpdateTraceTable();
            updateTraceColumnTableValues();
        }

        /// <summary>
        /// Reads the value of each trace header column from the current trace. Coordinates are read
        /// in the chosen format, with the scalars or the preview override as for the map preview.
        /// </summary>
        public void updateTraceColumnTableValues()
        {
            // Needs a reader and a current trace within 1..MaxTrace; the 0 left by CloseFile fails
            // this check.
            if (segyLoader == null || CurrentTrace < 1 || CurrentTrace > MaxTrace)
                return;
            // The reader takes 0-based indices, so trace 1 is read at index 0.
            long trace = CurrentTrace - 1;
            // The header is read once and reused for every non-coordinate column.
            byte[] header = segyLoader.GetTraceHeader(trace);
            bool scalarOverride = ApplyMapPreviewScalerOverride;
            foreach (var column in TraceHeaderColumns)
            {
                // A column counts as a coordinate when its position is one of the source, group or
                // ensemble X or Y positions; X columns use the X format and Y columns the Y
                // format.
                bool isX = XCoordinatePositions.Contains(column.Position);
                bool isY = YCoordinatePositions.Contains(column.Position);
                // Coordinates are scaled when ApplyScalars or the override is on, and the override
                // factor is used only with the override; otherwise 1 is passed. Other columns are
                // read raw with the column's byte width.
                double value = isX || isY
                    ? ReadCoordinateValue(trace, column.Position, isX ? x_coordinate_format : y_coordinate_format,
                        ApplyScalars || scalarOverride, scalarOverride, scalarOverride ? MapPreviewScalerOverride : 1)
                    : segyLoader.ReadFieldFromHeader(header, column.Position, column.ByteCount);
                // Invariant culture keeps the decimal point as '.' whatever the user's locale.
                column.Value = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The X positions of the source, receiver group and ensemble midpoint coordinates; the Y
        /// table lists the matching Y positions in the same order.
        /// </summary>
        private static readonly int[] XCoordinatePositions =
            { (int)SEGYPos.XCoordinateOfEnergySourcePoint, (int)SEGYPos.XCoordinateOfGroup, (int)SEGYPos.XCoordinateOfEnsembleMidpoint };

        private static readonly int[] YCoordinatePositions =
            { (int)SEGYPos.YCoordinateOfEnergySourcePoint, (int)SEGYPos.YCoordinateOfGroup, (int)SEGYPos.YCoordinateOfEnsembleMidpoint };

        /// <summary>Shows or hides every trace header column.</summary>
        public void CheckAllTraceHeaderColumns(bool view)
        {
            // Only the View flag changes; HasVisibleColumns is computed, so it is notified once
            // after the loop.
            foreach (var column in TraceHeaderColumns)
                column.View = view;
            NotifyPropertyChanged(nameof(HasVisibleColumns));
        }

        /// <summary>
        /// The first and last steps jump straight to the range ends.
        /// </summary>
        public void GotoFirstTrace() => CurrentTrace = MinTrace;

        public void GotoLastTrace() => CurrentTrace = MaxTrace;

        /// <summary>
        /// Single steps stop at the range ends instead of passing them: at MaxTrace the next step
        /// stays at MaxTrace.
        /// </summary>
        public void NextTraceStep() => CurrentTrace = Math.Min(CurrentTrace + 1, MaxTrace);

        public void PreviousTraceStep() => CurrentTrace = Math.Max(CurrentTrace - 1, MinTrace);

        /// <summary>Moves one table window on.</summary>
        public void FastForwardTraceStep() => CurrentTrace = Math.Min(CurrentTrace + _sliderStep, MaxTrace);

        /// <summary>
        /// Goes back by the fast step, clamped at MinTrace: from 150 with a step of 100 it lands on
        /// 50, from 30 on MinTrace.
        /// </summary>
        public void FastBackwardTraceStep() => CurrentTrace = Math.Max(CurrentTrace - _sliderStep, MinTrace);

        /// <summary>A typed trace number may hold digits only.</summary>
        public bool TraceNumberStringIsValid(string text)
        {
            // Null or empty text fails, and so does any sign, space or separator, so "-5" and
            // "1,000" are rejected; there is no range check here, so "0" passes.
            return !string.IsNullOrEmpty(text) && text.All(char.IsDigit);
        }

        /// <summary>
        /// The trace header fields the table shows, by their TraceHeader property names, with their
        /// byte positions and widths in the 240-byte trace header.
        /// </summary>
        private static ObservableCollection<TraceHeaderColumn> CreateTraceHeaderColumns()
        {
            // Local helper that turns the SEGYPos value into the column's integer byte position.
            TraceHeaderColumn Column(string name, SEGYPos pos, int width, string description) =>
                new TraceHeaderColumn(name, (int)pos, width, description);

            // The list order is the table's column order and the order the constructor registers
            // the filters in; the widths given are 4 for the 32-bit fields and 2 for the 16-bit
            // ones.
            return new ObservableCollection<TraceHeaderColumn>
            {
                Column(nameof(TraceHeader.TraceSeqNumberWithinLine), SEGYPos.TraceSequenceNumberWithinLineOrFile, 4, "Trace sequence number within the line."),
                Column(nameof(TraceHeader.TraceSeqNumberWithinFile), SEGYPos.TraceSequenceNumberWithinSEGYFile, 4, "Trace sequence number within the SEG-Y file."),
                Column(nameof(TraceHeader.OriginalFieldRecordNumber), SEGYPos.OriginalFieldRecordNumber, 4, "Original field record number."),
                Column(nameof(TraceHeader.TraceWithinOriginalFieldRecord), SEGYPos.TraceNumberWithinTheOriginalFieldRecord, 4, "Trace number within the original field record."),
                Column(nameof(TraceHeader.EnergySourcePointNumber), SEGYPos.EnergySourcePointNumber, 4, "Energy source point number."),
                Column(nameof(TraceHeader.EnsembleNumber), SEGYPos.EnsembleNumber, 4, "Ensemble number (CDP, CMP, CRP, ...)."),
                Column(nameof(TraceHeader.TraceNumberInEnsemble), SEGYPos.TraceNumberWithinEnsemble, 4, "Trace number within the ensemble."),
                Column(nameof(TraceHeader.TraceIdentificationCode), SEGYPos.TraceIdentificationCode, 2, "Trace identification code: 1 seismic data, 2 dead, 3 dummy, ..."),
                Column(nameof(TraceHeader.ElevationOfReceiverGroup), SEGYPos.ReceiverGroupElevation, 4, "Receiver group elevation, scaled by the elevation scalar."),
                Column(nameof(TraceHeader.SurfaceElevationAtSourceLocation), SEGYPos.SurfaceElevationAtSourceLocation, 4, "Surface elevation at the source location, scaled by the elevation scalar."),
                Column(nameof(TraceHeader.SourceDepthBelowSurface), SEGYPos.SourceDepthBelowTheSurface, 4, "Source depth below the surface, scaled by the elevation scalar."),
                Column(nameof(TraceHeader.SeismicDatumElevationAtReceiverGroup), SEGYPos.DatumElevationAtReceiverGroup, 4, "Seismic datum elevation at the receiver group, scaled by the elevation scalar."),
                Column(nameof(TraceHeader.SeismicDatumElevationAtSource), SEGYPos.DatumElevationAtSourceLocation, 4, "Seismic datum elevation at the source, scaled by the elevation scalar."),
                Column(nameof(TraceHeader.WaterColumnHeightAtSourceLocation), SEGYPos.WaterDepthAtSourceLocation, 4, "Water column height at the source location, scaled by the elevation scalar."),
                Column(nameof(TraceHeader.WaterColumnHeightAtReceiverGroupLocation), SEGYPos.WaterDepthAtReceiverGroupLocation, 4, "Water column height at the receiver group location, scaled by the elevation scalar."),
                Column(nameof(TraceHeader.ElevationScalar), SEGYPos.ElevationsScalar, 2, "Scalar for the elevations and depths: positive multiplies, negative divides."),
                Column(nameof(TraceHeader.CoordinateScalar), SEGYPos.CoordinateScalar, 2, "Scalar for the coordinates: positive multiplies, negative divides."),
                Column(nameof(TraceHeader.SourceXCoordinate), SEGYPos.XCoordinateOfEnergySourcePoint, 4, "Source X coordinate."),
                Column(nameof(TraceHeader.SourceYCoordinate), SEGYPos.YCoordinateOfEnergySourcePoint, 4, "Source Y coordinate."),
                Column(nameof(TraceHeader.GroupXCoordinate), SEGYPos.XCoordinateOfGroup, 4, "Receiver group X coordinate."),
                Column(nameof(TraceHeader.GroupYCoordinate), SEGYPos.YCoordinateOfGroup, 4, "Receiver group Y coordinate."),
                Column(nameof(TraceHeader.CoordinateUnits), SEGYPos.CoordinateUnits, 2, "Coordinate units: 1 length, 2 seconds of arc, 3 decimal degrees, 4 DMS."),
                Column(nameof(TraceHeader.LagTimeA), SEGYPos.LagTimeA, 2, "Lag time A in milliseconds."),
                Column(nameof(TraceHeader.LagTimeB), SEGYPos.LagTimeB, 2, "Lag time B in milliseconds."),
                Column(nameof(TraceHeader.DelayRecordingTime), SEGYPos.DelayRecordingTime, 2, "Delay recording time in milliseconds."),
                Column(nameof(TraceHeader.MuteTimeStart), SEGYPos.MuteTimeStart, 2, "Mute time start in milliseconds."),
                Column(nameof(TraceHeader.MuteTimeEnd), SEGYPos.MuteTimeEnd, 2, "Mute time end in milliseconds."),
                Column(nameof(TraceHeader.NumberOfSamplesInThisTrace), SEGYPos.NumberOfSamplesInThisTrace, 2, "Number of samples in this trace."),
                Column(nameof(TraceHeader.SampleIntervalForThisTrace), SEGYPos.SampleIntervalForThisTrace, 2, "Sample interval of this trace in microseconds."),
                Column(nameof(TraceHeader.YearDataRecorded), SEGYPos.YearDataRecorded, 2, "Year the data was recorded."),
                Column(nameof(TraceHeader.DayOfYear), SEGYPos.DayOfYear, 2, "Day of the year."),
                Column(nameof(TraceHeader.HourOfDay), SEGYPos.HourOfDay, 2, "Hour of the day."),
                Column(nameof(TraceHeader.MinuteOfHour), SEGYPos.MinuteOfHour, 2, "Minute of the hour."),
                Column(nameof(TraceHeader.SecondOfMinute), SEGYPos.SecondOfMinute, 2, "Second of the minute."),
                Column(nameof(TraceHeader.TimeBasicCode), SEGYPos.TimeBasicCode, 2, "Time basis code: 1 local, 2 GMT, 3 other, 4 UTC."),
                Column(nameof(TraceHeader.TaperOverTravel), SEGYPos.TaperOverTravelTimeWhereTaper, 2, "Taper over travel time."),
                Column(nameof(TraceHeader.EnsembleXCoordinate), SEGYPos.XCoordinateOfEnsembleMidpoint, 4, "X coordinate of the ensemble (CDP) position."),
                Column(nameof(TraceHeader.EnsembleYCoordinate), SEGYPos.YCoordinateOfEnsembleMidpoint, 4, "Y coordinate of the ensemble (CDP) position."),
                Column(nameof(TraceHeader.Inline), SEGYPos.InlineNumber, 4, "Inline number (3D)."),
                Column(nameof(TraceHeader.Crossline), SEGYPos.CrosslineNumber, 4, "Crossline number (3D)."),
                Column(nameof(TraceHeader.Shotpoint), SEGYPos.ShotpointNumber, 4, "Shotpoint number (2D), scaled by the shotpoint scalar."),
                Column(nameof(TraceHeader.ShotpointScalar), SEGYPos.ShotpointScalar, 2, "Scalar for the shotpoint number: positive multiplies, negative divides."),
                Column(nameof(TraceHeader.TimeScalar), SEGYPos.TimeScalar, 2, "Scalar for the times: positive multiplies, negative divides."),
            };
        }

        #endregion

        #region Map preview

        public SpatialReference SpatialRef
        {
            get => spatial_ref;
            set
            {
                // SpatialRefIsSet is computed from this value, so it is notified after each set.
                SetProperty(ref spatial_ref, value);
                NotifyPropertyChanged(nameof(SpatialRefIsSet));
            }
        }

        #endregion

        #region Scan

        /// <summary>0 when the file holds a 2D line, 1 a 3D volume, 2 not known yet.</summary>
        public int ScanInfoDimensionIndex
        {
            get => scan_info_dimension_index;
            set
            {
                // The three dimension flags are computed from the index, so all are notified on
                // each set.
                SetProperty(ref scan_info_dimension_index, value);
                NotifyPropertyChanged(nameof(ScanDimensionIs2D));
                NotifyPropertyChanged(nameof(ScanDimensionIs3D));
                NotifyPropertyChanged(nameof(ScanDimensionIsUnknown));
            }
        }

        public string ScanInfoText
        {
            get => scan_info_text;
            set => SetProperty(ref scan_info_text, value);
        }

        public bool ScanValidated
        {
            get => scan_validated;
            set => SetProperty(ref scan_validated, value);
        }

        #endregion

        #region Samples viewer

        public ICommand LoadSamplesCommand { get; }
        public ICommand RefreshSamplesViewerCommand { get; }
        public ICommand GotoFirstSectionCommand { get; }
        public ICommand GotoPreviousSectionCommand { get; }
        public ICommand GotoNextSectionCommand { get; }
        public ICommand GotoLastSectionCommand { get; }
        public ICommand BrowseSpatialReferenceCommand { get; }

        public SAMPLES_LOAD_STATE SamplesLoadState
        {
            get => samples_load_state;
            set
            {
                // The three loaded and load-enabled flags are computed from the state, so each is
                // notified.
                SetProperty(ref samples_load_state, value);
                NotifyPropertyChanged(nameof(SamplesAreLoaded));
                NotifyPropertyChanged(nameof(Samples3DAreLoaded));
                NotifyPropertyChanged(nameof(SampleLoadIsEnabled));
            }
        }

        /// <summary>
        /// Any state but NOT_LOADED counts as loaded, whether a 2D line or a 3D volume.
        /// </summary>
        public bool SamplesAreLoaded => SamplesLoadState != SAMPLES_LOAD_STATE.NOT_LOADED;

        public bool Samples3DAreLoaded => SamplesLoadState == SAMPLES_LOAD_STATE.D3;

        public bool SamplesCanBeLoaded
        {
            get => samples_can_be_loaded;
            set => SetProperty(ref samples_can_be_loaded, value);
        }

        public bool SamplesProgressVisible
        {
            get => samples_progress_visible;
            set => SetProperty(ref samples_progress_visible, value);
        }

        /// <summary>
        /// Method form of the property setter, for callers that take an action.
        /// </summary>
        public void SetSamplesProgressVisibility(bool visible) => SamplesProgressVisible = visible;

        public bool BrowseButtonEnabled
        {
            get => browse_button_enabled;
            set => SetProperty(ref browse_button_enabled, value);
        }

        /// <summary>Drops the loaded samples and the offsets computed for them.</summary>
        public void ResetSamplesViewer()
        {
            // The line and the volume are disposed before the references are cleared;
            // null-conditional calls make this safe to repeat when nothing is loaded.
            seismic_2d_line?.Dispose();
            seismic_3d_volume?.Dispose();
            seismic_2d_line = null;
            seismic_3d_volume = null;
            seismic_data = null;
            SamplesLoadState = SAMPLES_LOAD_STATE.NOT_LOADED;
            // Samples can be loaded again only if a file is open at the moment of the reset.
            SamplesCanBeLoaded = FileIsLoaded;
            NumberOfInlines = 0;
            inline_slider_value = 0;
            // The offsets belong to the samples just dropped, so they are cleared with them.
            VerticalDepthOffsetsInM = Array.Empty<double>();
            VerticalTimeOffsetsInMS = Array.Empty<double>();
            VariableVerticalOffsetSamples = Array.Empty<int>();
            ConstantVerticalOffsetInMS = 0.0;
            ResetSamplesViewerScaleIndex();
            // Bumps the data timestamp so views bound to it redraw the empty viewer.
            UpdateDataModifiedTimeStamp();
        }

        public int NumberOfInlines
        {
            get => number_of_inlines;
            set => SetProperty(ref number_of_inlines, value);
        }

        /// <summary>
        /// The shown inline of a 3D volume, 1 to NumberOfInlines. Once the samples are loaded, the
        /// section and histograms refresh for the new inline while the slider range is kept, then
        /// the timestamp bump redraws the section.
        /// </summary>
        public int InlineSliderValue
        {
            get => inline_slider_value;
            set
            {
                // The value is stored first, even when it is outside 1..NumberOfInlines.
                SetProperty(ref inline_slider_value, value);
                // The slider is 1-based and the grid index 0-based, so slider value 1 selects the
                // inline at index 0; without a grid or with an out-of-range value the current
                // inline is left as it was.
                if (seismic_3d_volume?.Grid != null && value >= 1 && value <= NumberOfInlines)
                    seismic_3d_volume.CurrentInlineNumber = seismic_3d_volume.Grid.IndexToInline(value - 1);
                // Histograms and redraw happen only once a 3D volume is loaded.
                if (Samples3DAreLoaded)
                {
                    UpdateHistogramsFromCurrentImageChanged();
                    DataModifiedTimeStamp++;
                }
            }
        }

        /// <summary>The unit the viewer shows times or depths in.</summary>
        public string StdSampleIntervalUnit => DomainIsDepth() ? "m" : "ms";

        /// <summary>
        /// Time offsets apply only when the data is in the time domain.
        /// </summary>
        public bool TimeOffsetIsEnabled => DomainIsTime();

        public string CurrentDomainName => DomainIsDepth() ? "Depth" : "Time";

        /// <summary>
        /// The colour tables the samples can be shown with, one per LUT that GetLUT has a table for.
        /// </summary>
        public List<ColorTableItem> ContinuousColorTables => continuous_color_tables ??=
            Enum.GetValues(typeof(OpenCVLUT.LUTName)).Cast<OpenCVLUT.LUTName>()
                .Where(lut => OpenCVLUT.GetLUT(lut) != null)
                .Select(lut => new ColorTableItem(lut.ToString().Replace('_', ' '), lut)).ToList();

        public BitmapSource SamplesHistogramImageSource
        {
            get => samples_histogram_image_source;
            set => SetProperty(ref samples_histogram_image_source, value);
        }

        public BitmapSource SamplesHistogramImageSourceAdjusted
        {
            get => samples_histogram_image_source_adjusted;
            set => SetProperty(ref samples_histogram_image_source_adjusted, value);
        }

        public LineGeometry HistogramLineMin
        {
            get => histogram_line_min;
            set => SetProperty(ref histogram_line_min, value);
        }

        public LineGeometry HistogramLineMax
        {
            get => histogram_line_max;
            set => SetProperty(ref histogram_line_max, value);
        }

        public double MinimumSampleRangeSliderMinimum
        {
            get => minimum_sample_range_slider_minimum;
            set => SetProperty(ref minimum_sample_range_slider_minimum, value);
        }

        public double MinimumSampleRangeSliderMaximum
        {
            get => minimum_sample_range_slider_maximum;
            set => SetProperty(ref minimum_sample_range_slider_maximum, value);
        }

        public double MaximumSampleRangeSliderMinimum
        {
            get => maximum_sample_range_slider_minimum;
            set => SetProperty(ref maximum_sample_range_slider_minimum, value);
        }

        public double MaximumSampleRangeSliderMaximum
        {
            get => maximum_sample_range_slider_maximum;
            set => SetProperty(ref maximum_sample_range_slider_maximum, value);
        }

        /// <summary>The low end of the shown sample range; a change redraws rulers and histogram.</summary>
        public double MinimumSampleRangeSliderValue
        {
            get => minimum_sample_range_slider_value;
            set
            {
                // SetProperty reports a change only when the value differs, so setting the same
                // value does nothing, and no redraw happens before samples are loaded.
                if (SetProperty(ref minimum_sample_range_slider_value, value) && SamplesAreLoaded)
                    UpdateFromSampleRangeChange();
            }
        }

        /// <summary>The high end of the shown sample range; a change redraws rulers and histogram.</summary>
        public double MaximumSampleRangeSliderValue
        {
            get => maximum_sample_range_slider_value;
            set
            {
                // Same rule as the minimum: redraw only on a real change with samples loaded.
                if (SetProperty(ref maximum_sample_range_slider_value, value) && SamplesAreLoaded)
                    UpdateFromSampleRangeChange();
            }
        }

        /// <summary>
        /// A range centred on zero, as a percentage p of the largest sample: the range becomes
        /// -p% to +p% of SampleMax.
        /// </summary>
        public double ZeroCenteredSampleRangeSliderValue
        {
            get => zero_centered_sample_range_slider_value;
            set
            {
                // An unchanged percentage returns early, so the range is not reset to its centred
                // form.
                if (!SetProperty(ref zero_centered_sample_range_slider_value, value))
                    return;
                // With SampleMax 2000 and 25%, the half range is 500 and the range becomes -500 to
                // 500; each of the two assignments redraws once on its own when samples are
                // loaded.
                double half_range = SampleMax * value / 100.0;
                MinimumSampleRangeSliderValue = -half_range;
                MaximumSampleRangeSliderValue = half_range;
            }
        }

        /// <summary>
        /// True only when the range strictly spans zero: -3 to 5 gives true, 0 to 5 gives false.
        /// </summary>
        public bool SamplesContainZero => SampleMin < 0.0 && SampleMax > 0.0;

        /// <summary>Redraws the rulers and the ranged histogram for a new sample range, and the section.</summary>
        public void UpdateFromSampleRangeChange()
        {
            // Without loaded data there is nothing to recolour.
            if (seismic_data == null)
                return;
            UpdateMinimumSampleHistogramRuler();
            UpdateMaximumSampleHistogramRuler();
            UpdateRangedHistogram();
            // The samples, clamped to the slider range, are coloured as PrepareImageFile does: gray
            // to BGR, then the chosen colour table.
            using (Mat mat8u = OpenCVUtils.ClampAndScaleF32To8UC1(seismic_image,
                MinimumSampleRangeSliderValue, MaximumSampleRangeSliderValue))
            using (Mat mat3u = new Mat())
            using (Mat lut = GetCurrentLUT)
            {
                // The 8-bit gray image is expanded to three identical channels before the colour
                // table is applied, and every intermediate Mat is disposed when its using block
                // ends.
                Cv2.CvtColor(mat8u, mat3u, ColorConversionCodes.GRAY2BGR);
                using (Mat coloured = mat3u.LUT(lut))
                    SeimicImageSource = coloured.ToBitmapSource();
            }
            // Bumps the data timestamp so the section view redraws with the new image.
            UpdateDataModifiedTimeStamp();
        }

        #endregion

        #region Cursor read-out and offsets

        public double DelayRecTime
        {
            get => delay_rec_time;
            set => SetProperty(ref delay_rec_time, value);
        }

        public bool ApplyDelayRectimeChecked
        {
            get => apply_delay_rec_time_checked;
            set => SetProperty(ref apply_delay_rec_time_checked, value);
        }

        public bool ApplyDepthOffsetsChecked
        {
            get => apply_depth_offsets_checked;
            set => SetProperty(ref apply_depth_offsets_checked, value);
        }

        /// <summary>Trace start times come from the delay recording time in each trace header.</summary>
        public bool TraceStartTimeModeIsBytePosition
        {
            get => trace_start_time_mode_is_byte_position;
            set => SetProperty(ref trace_start_time_mode_is_byte_position, value);
        }

        /// <summary>Every trace starts at ConstantTraceStartTime.</summary>
        public bool TraceStartTimeModeIsConstant
        {
            get => trace_start_time_mode_is_constant;
            set => SetProperty(ref trace_start_time_mode_is_constant, value);
        }

        public double ConstantTraceStartTime
        {
            get => constant_trace_start_time;
            set => SetProperty(ref constant_trace_start_time, value);
        }

        public bool ConstantDepthOffsetConstantIsChecked
        {
            get => constant_depth_offset_constant_is_checked;
            set => SetProperty(ref constant_depth_offset_constant_is_checked, value);
        }

        public double ConstantDepth
        {
            get => constant_depth;
            set => SetProperty(ref constant_depth, value);
        }

        public List<SurfaceIntersection> SurfaceIntersections
        {
            // Created empty on first read, so the getter never returns null.
            get => surface_intersections ??= new List<SurfaceIntersection>();
            set => SetProperty(ref surface_intersections, value);
        }

        #endregion

        #region Import

        public ICommand BrowseImportTargetFeatureClassCommand { get; }
        public ICommand BrowseImportSamplesTargetFolderCommand { get; }
        public ICommand ImportCommand { get; }

        /// <summary>The SEG-Y files to import, joined by Path.PathSeparator.</summary>
        public string SEGYFilenameImport
        {
            get => segy_filename_import;
            set => SetProperty(ref segy_filename_import, value);
        }

        /// <summary>The path of the feature class the lines go into: its geodatabase and its name.</summary>
        public string SEGYImportTargetFeatureClass
        {
            get => segy_import_target_feature_class;
            set => SetProperty(ref segy_import_target_feature_class, value);
        }

        /// <summary>The folder the sample images go into.</summary>
        public string SEGYImportTargetFolder
        {
            get => segy_import_target_folder;
            set => SetProperty(ref segy_import_target_folder, value);
        }

        public bool ImportNavigation
        {
            get => import_navigation;
            set => SetProperty(ref import_navigation, value);
        }

        /// <summary>Whether each line's samples are also written as an image.</summary>
        public bool ImportSamples
        {
            get => import_samples;
            set => SetProperty(ref import_samples, value);
        }

        public RasterFormat ImportRasterFormat
        {
            get => import_raster_format;
            set => SetProperty(ref import_raster_format, value);
        }

        /// <summary>Whether the samples are clipped to the z-score range before they are scaled.</summary>
        public bool ImportClipRange
        {
            get => import_clip_range;
            set => SetProperty(ref import_clip_range, value);
        }

        public double ImportZScoreMin
        {
            get => import_z_score_min;
            set => SetProperty(ref import_z_score_min, value);
        }

        public double ImportZScoreMax
        {
            get => import_z_score_max;
            set => SetProperty(ref import_z_score_max, value);
        }

        /// <summary>The trace header byte position of the shotpoint number.</summary>
        public int ImportShotpointBytePosition
        {
            get => import_shotpoint_byte_position;
            set => SetProperty(ref import_shotpoint_byte_position, value);
        }

        /// <summary>Percentage of the files imported.</summary>
        public double ImportProgress
        {
            get => import_progress;
            set => SetProperty(ref import_progress, value);
        }

        public void SetProgress(double value) => ImportProgress = value;

        /// <summary>
        /// Needs files and a target feature class; a target folder is required only when sample
        /// images are written.
        /// </summary>
        private bool CanImportCommand()
        {
            return !string.IsNullOrEmpty(SEGYFilenameImport) && !string.IsNullOrEmpty(SEGYImportTargetFeatureClass)
                && (!ImportSamples || !string.IsNullOrEmpty(SEGYImportTargetFolder));
        }

        /// <summary>Imports the chosen SEG-Y files into the target feature class with the scanner's settings.</summary>
        private async void ExecuteImportCommand()
        {
            // Progress starts from zero on each run.
            ImportProgress = 0;
            // Empty entries are dropped, so "a.sgy;;b.sgy" with ';' as the path separator gives
            // two files.
            string[] files = SEGYFilenameImport.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // Every setting is read once as the call is made, including the current colour
                // table, and the pane itself is passed in for progress.
                await SEGY_2D_3D_ImportFiles(ImportSamples, SEGYImportTargetFolder, ImportRasterFormat, ImportClipRange,
                    ImportZScoreMin, ImportZScoreMax, GetCurrentLUT, files, SEGYImportTargetFeatureClass,
                    SampleViewerSampleIntervalUnit(), ImportShotpointBytePosition, MapViewXPos, MapViewYPos,
                    x_coordinate_format, ApplyMapPreviewScalerOverride, MapPreviewScalerOverride, y_coordinate_format,
                    Endianess == EndianName.Little, ConvertFromSecondsOfArc, _logger, this);
            }
            catch (Exception ex)
            {
                // The method is async void, so failures are caught here, logged with the file list
                // and shown to the user instead of leaving the method.
                Logger.LogError(ex, $"Importing {SEGYFilenameImport} failed");
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Writes the statistics of the image written for a line: the minimum, maximum, mean and
        /// standard deviation over all its values.
        /// </summary>
        private static void WriteSamplesStats(Mat samples, ArcGIS.Core.Data.RowBuffer rowBuffer)
        {
            using Mat single_channel = samples.Reshape(1);
            // Reshape(1) views the image as one channel so the statistics cover every value of
            // every channel; the results are read as [min, max] and [mean, standard deviation].
            double[] min_max = OpenCVUtils.MinMax(single_channel);
            double[] mean_stddev = OpenCVUtils.MeanStdDev(single_channel);
            // The target row needs fields named SampleMin, SampleMax, SampleAvg and SampleStdDev
            // for these writes.
            rowBuffer["SampleMin"] = min_max[0];
            rowBuffer["SampleMax"] = min_max[1];
            rowBuffer["SampleAvg"] = mean_stddev[0];
            rowBuffer["SampleStdDev"] = mean_stddev[1];
        }

        #endregion
    }
}
