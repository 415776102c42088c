/*
 * Backs a dock pane that previews one seismic volume (ZGY or VDS) and imports a list of volumes as
 * features into a chosen feature class. Choosing a volume or source connection clears every
 * display field, reads the volume's metadata through a reader from VolumeReaderFactory, derives
 * ranges, spacings and rotation from it, and compares the volume's CRS name with the feature
 * class's. The import command queues a job whose Run loop opens a separate reader for each volume,
 * builds an attribute dictionary and an outline shape, and stores one row on the queued task
 * thread. ConnectionString is shared by the preview reader, the CRS reader and the import readers,
 * and the outline type index decides between a live-trace polygon and the convex hull of the four
 * corners.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Internal.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Framework.Utilities;

using Cyvelio.OpenVds;
using System.Runtime;
using System.Runtime.InteropServices;
using Cyvelio.Services;
using Cyvelio.VolumeReader;
using Cyvelio.Utils;
using Microsoft.Extensions.Logging;
using static Cyvelio.SEGYReader;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Cyvelio.Models;
using CharacterEncoding = Cyvelio.SEGYReader.CharacterEncoding;
using EventLog = ArcGIS.Desktop.Framework.Utilities.EventLog;

namespace Cyvelio
{
    public class ImportZGYDockpaneViewModel : DockPane
    {
        /// <summary>
        /// Key under which the framework's dock pane manager finds this pane; both Instance and
        /// Show look it up with it.
        /// </summary>
        private const string _dockPaneID = "Cyvelio_ImportZGYDockpane";
        /// <summary>
        /// Filled lazily by Instance; if Find returns null or another type it stays null and the
        /// lookup repeats on the next access.
        /// </summary>
        private static ImportZGYDockpaneViewModel instance;

        /// <summary>
        /// Resolved from GroundModelCore in the constructor and used only by the import loop to
        /// report progress steps.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// The import command is gated by ImportCmdCanExecute, and the outline index starts at 0,
        /// so CalculateLivetrace is false until the user picks the other option.
        /// </summary>
        public ImportZGYDockpaneViewModel()
        {
            _logger = GroundModelCore.Resolve<ILogger>();

            // set up the commands
            ImportCommand = new DelegateCommand(ImportCmdExecute, ImportCmdCanExecute);

            _outlineGeometryTypeIdx = 0;
            WarningInfo = String.Empty;
        }

        public static ImportZGYDockpaneViewModel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FrameworkApplication.DockPaneManager.Find(_dockPaneID) as ImportZGYDockpaneViewModel;
                }

                return instance;
            }
        }


        private string _heading = "Seismic Volume to Features";

        /// <summary>
        /// Set only through CrsName: TryGetCrs fills it and ResetModel clears it, and
        /// UpdateWarningInfo does nothing while it is empty.
        /// </summary>
        private string _crsName;

        private string _warningInfo;

        /// <summary>
        /// Passed to the preview reader, the OpenVDS reader used for the CRS, and every standalone
        /// import reader; nothing in this class assigns it.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Fire-and-forget async: it first clears the warning so a stale message vanishes, then
        /// exits while no feature class or CRS name is known.
        /// </summary>
        private async void UpdateWarningInfo()
        {
            WarningInfo = string.Empty;
            if (SelectedFeatureClassItem == null) return;
            if (string.IsNullOrEmpty(CrsName)) return;

            // Feature class access runs on the queued task; the property updates below resume
            // after the await.
            var featureClassCrs = await QueuedTask.Run(() => FeatureClassUtils.GetCrsFromFeatureClass(SelectedFeatureClassItem));
            // Only the names are compared, so two spatial references whose definitions match but
            // whose names differ still raise the warning.
            if (CrsName != featureClassCrs.Name)
            {
                WarningInfo = $"Warning: Feature class CRS ({featureClassCrs.Name}) does not match input CRS ({CrsName}).";
            }
        }

        internal static void Show()
        {
            var pane = FrameworkApplication.DockPaneManager.Find(_dockPaneID);
            // Does nothing when the pane is not registered.
            pane?.Activate();
        }
        public String Heading
        {
            get { return _heading; }
            set
            {
                SetProperty(ref _heading, value, () => Heading);
            }
        }

        public ICommand ImportCommand { get; set; }

        /// <summary>
        /// A field initializer, so it is resolved before the constructor body runs.
        /// </summary>
        private readonly IJobManager _jobManager = GroundModelCore.Resolve<IJobManager>();

        private ObservableCollection<string> _inputVolumes;

        public ObservableCollection<String> InputVolumes
        {
            get => _inputVolumes;
            set => SetProperty(ref _inputVolumes, value, () => InputVolumes);
        }

        private string _selectedInputVolume;

        public string SelectedInputVolume
        {
            get => _selectedInputVolume;
            set
            {
                // Re-selecting the same path returns here, so the fields are not cleared and the
                // metadata is not read again.
                if (string.Equals(value, _selectedInputVolume))
                    return;

                SetProperty(ref _selectedInputVolume, value, () => SelectedInputVolume);
                // Every real change clears all fields and reads the new volume's metadata at once.
                UpdateModelFromFile();
            }
        }

        private ICloudConnectionConfig _selectedSourceConnection;

        public ICloudConnectionConfig SelectedSourceConnection
        {
            get => _selectedSourceConnection;
            set
            {
                // No equality check here, so assigning the same connection again still reloads the
                // metadata.
                SetProperty(ref _selectedSourceConnection, value, () => SelectedSourceConnection);
                UpdateModelFromFile();
            }
        }

        private ProInputItem _selectedFeatureClassInput;

        public ProInputItem SelectedFeatureClassInput
        {
            get => _selectedFeatureClassInput;
            set
            {
                SetProperty(ref _selectedFeatureClassInput, value, () => SelectedFeatureClassInput);
                // A null value updates the bound selection but keeps the last non-null
                // SelectedFeatureClassItem, so the import target and the CanExecute check keep the
                // previous choice.
                if (value != null)
                {
                    SelectedFeatureClassItem = value;
                    UpdateWarningInfo();
                }
            }
        }

        /// <summary>
        /// The import target used by Run, ImportCmdCanExecute and UpdateWarningInfo.
        /// </summary>
        private ProInputItem SelectedFeatureClassItem { get; set; }

        public VolumeReaderType GetVolumeDataType(string filePath)
        {
            // Exact, case-sensitive comparison: "a.zgy" gives ZGY, while "a.ZGY", "a.vds" or a
            // path with no extension all give VDS.
            return Path.GetExtension(filePath) == ".zgy"
                ? VolumeReaderType.ZGY
                : VolumeReaderType.VDS;
        }

        /// <summary>
        /// Builds a new collection from every UnitDimension value on each read.
        /// </summary>
        public ObservableCollection<UnitDimension> UnitDimensionOptions =>
            new ObservableCollection<UnitDimension>(Enum.GetValues(typeof(UnitDimension)).Cast<UnitDimension>());

        private IEnumerable<ZUnit> _zUnitOptions;

        public IEnumerable<ZUnit> ZUnitOptions
        {
            get => _zUnitOptions;
            set => SetProperty(ref _zUnitOptions, value, () => ZUnitOptions);
        }

        /// <summary>
        /// Index of the selected outline type; 1 means a live-trace polygon, and any other value
        /// means the convex hull of the four corners.
        /// </summary>
        private int _outlineGeometryTypeIdx;

        public int outlineGeometry
        {
            get => _outlineGeometryTypeIdx;
            set
            {
                SetProperty(ref _outlineGeometryTypeIdx, value, () => outlineGeometry);
            }
        }

        public bool CalculateLivetrace => _outlineGeometryTypeIdx == 1;

        private UnitDimension _zUnitDomain;

        public UnitDimension ZUnitDomain
        {
            set
            {
                // Any value other than TIME or DEPTH is stored as TIME.
                if (value != UnitDimension.TIME && value != UnitDimension.DEPTH)
                {
                    value = UnitDimension.TIME; // Default to TIME if an invalid value is set
                }

                // Replaces the unit list and overwrites ZUnitName with MS or METER, so ZUnitName
                // has to be assigned after this property or the choice is lost;
                // UpdateModelFromFile keeps that order.
                ZUnitOptions = value == UnitDimension.TIME
                    ? Enum.GetValues(typeof(ZUnit)).Cast<ZUnit>().Where(u => u.IsTimeDomain())
                    : Enum.GetValues(typeof(ZUnit)).Cast<ZUnit>().Where(u => !u.IsTimeDomain());
                ZUnitName = value == UnitDimension.TIME ? ZUnit.MS : ZUnit.METER;
                SetProperty(ref _zUnitDomain, value, () => ZUnitDomain);
            }
            get => _zUnitDomain;
        }

        private ZUnit _zUnitName;

        public ZUnit ZUnitName
        {
            get => _zUnitName;
            set => SetProperty(ref _zUnitName, value, () => ZUnitName);
        }

        private string _dataType;

        public string DataType
        {
            get => _dataType;
            set => SetProperty(ref _dataType, value, () => DataType);
        }

        /// <summary>
        /// The nullable values from here to ValueMax are display-only: ResetModel sets them to null
        /// and UpdateModelFromFile fills them, while the import takes its numbers from each
        /// reader's metadata.
        /// </summary>
        private int? _inlineStart;

        public int? InlineStart
        {
            get => _inlineStart;
            set => SetProperty(ref _inlineStart, value, () => InlineStart);
        }

        private int? _inlineStep;

        public int? InlineStep
        {
            get => _inlineStep;
            set => SetProperty(ref _inlineStep, value, () => InlineStep);
        }

        private int? _inlineEnd;

        public int? InlineEnd
        {
            get => _inlineEnd;
            set => SetProperty(ref _inlineEnd, value, () => InlineEnd);
        }

        private int? _crosslineStart;

        public int? CrosslineStart
        {
            get => _crosslineStart;
            set => SetProperty(ref _crosslineStart, value, () => CrosslineStart);
        }

        private int? _crosslineEnd;

        public int? CrosslineEnd
        {
            get => _crosslineEnd;
            set => SetProperty(ref _crosslineEnd, value, () => CrosslineEnd);
        }

        private int? _crosslineStep;

        public int? CrosslineStep
        {
            get => _crosslineStep;
            set => SetProperty(ref _crosslineStep, value, () => CrosslineStep);
        }

        private float? _zStart;

        public float? ZStart
        {
            get => _zStart;
            set => SetProperty(ref _zStart, value, () => ZStart);
        }

        private float? _zStep;

        public float? ZStep
        {
            get => _zStep;
            set => SetProperty(ref _zStep, value, () => ZStep);
        }

        private float? _zEnd;

        public float? ZEnd
        {
            get => _zEnd;
            set => SetProperty(ref _zEnd, value, () => ZEnd);
        }

        private double? _xOrigin;

        public double? XOrigin
        {
            get => _xOrigin;
            set => SetProperty(ref _xOrigin, value, () => XOrigin);
        }

        private double? _xEndFirstInline;

        public double? XEndFirstInline
        {
            get => _xEndFirstInline;
            set => SetProperty(ref _xEndFirstInline, value, () => XEndFirstInline);
        }

        private double? _xEndFirstCrossline;

        public double? XEndFirstCrossline
        {
            get => _xEndFirstCrossline;
            set => SetProperty(ref _xEndFirstCrossline, value, () => XEndFirstCrossline);
        }

        private double? _yOrigin;

        public double? YOrigin
        {
            get => _yOrigin;
            set => SetProperty(ref _yOrigin, value, () => YOrigin);
        }

        private double? _yEndFirstInline;

        public double? YEndFirstInline
        {
            get => _yEndFirstInline;
            set => SetProperty(ref _yEndFirstInline, value, () => YEndFirstInline);
        }

        private double? _yEndFirstCrossline;

        public double? YEndFirstCrossline
        {
            get => _yEndFirstCrossline;
            set => SetProperty(ref _yEndFirstCrossline, value, () => YEndFirstCrossline);
        }

        private double? _xInterval;

        public double? XInterval
        {
            get => _xInterval;
            set => SetProperty(ref _xInterval, value, () => XInterval);
        }

        private double? _yInterval;

        public double? YInterval
        {
            get => _yInterval;
            set => SetProperty(ref _yInterval, value, () => YInterval);
        }

        private double? _xRotation;

        public double? XRotation
        {
            get => _xRotation;
            set => SetProperty(ref _xRotation, value, () => XRotation);
        }

        private double? _yRotation;

        public double? YRotation
        {
            get => _yRotation;
            set => SetProperty(ref _yRotation, value, () => YRotation);
        }

        private int? _nLod;

        public int? NLod
        {
            get => _nLod;
            set => SetProperty(ref _nLod, value, () => NLod);
        }

        private float? _valueMin;

        public float? ValueMin
        {
            get => _valueMin;
            set => SetProperty(ref _valueMin, value, () => ValueMin);
        }

        private float? _valueMax;

        public float? ValueMax
        {
            get => _valueMax;
            set => SetProperty(ref _valueMax, value, () => ValueMax);
        }

        private string _textualHeader;

        public string TextualHeader
        {
            get => _textualHeader;
            set
            {
                // A null or empty value, or no selected volume, stores an empty string rather than
                // null.
                string textualHeader = string.Empty;
                if (!string.IsNullOrEmpty(value))
                {
                    if (!string.IsNullOrEmpty(SelectedInputVolume))
                    {
                        VolumeReaderType volumeType = GetVolumeDataType(SelectedInputVolume);
                        // VDS headers are broken into 40 lines of 80 characters. The value needs
                        // at least 3200 characters for Substring, and anything past 3200 is left
                        // out; ZGY text is kept as given.
                        if (volumeType == VolumeReaderType.VDS)
                        {
                            var stringBuilder = new StringBuilder();
                            for (int i = 0; i < 40; i++)
                            {
                                string line = value.Substring(i * 80, 80);
                                stringBuilder.Append(line + System.Environment.NewLine);
                            }

                            textualHeader = stringBuilder.ToString();
                        }
                        else
                        {
                            textualHeader = value;
                        }
                    }
                }

                SetProperty(ref _textualHeader, textualHeader, () => TextualHeader);
            }
        }

        /// <summary>
        /// The undecoded header bytes, kept so that a change of encoding can decode them again.
        /// </summary>
        private byte[] RawTextualHeader { get; set; }

        private CharacterEncoding _selectedTextualHeaderEncoding;

        public CharacterEncoding SelectedTextualHeaderEncoding
        {
            get => _selectedTextualHeaderEncoding;
            set
            {
                SetProperty(ref _selectedTextualHeaderEncoding, value, () => SelectedTextualHeaderEncoding);
                // The decode runs even when the encoding did not change, so a new file with the
                // same encoding still refreshes TextualHeader; when the bytes are null only the
                // selection changes.
                if (RawTextualHeader != null)
                    TextualHeader = SeismicFeatureClassUtils.DecodeTextualHeader(RawTextualHeader, value == CharacterEncoding.EBCDIC);
            }
        }

        private string _compressionMethod;

        public string CompressionMethod
        {
            get => _compressionMethod;
            set => SetProperty(ref _compressionMethod, value, () => CompressionMethod);
        }

        private string _origInputFileName;

        public string OrigInputFileName
        {
            get => _origInputFileName;
            set => SetProperty(ref _origInputFileName, value, () => OrigInputFileName);
        }

        private bool _fileMissingUnitAndDomain;

        /// <summary>
        /// True after a reset, and after a file whose Z unit name is empty or whose domain is
        /// neither TIME nor DEPTH.
        /// </summary>
        public bool FileMissingUnitAndDomain
        {
            get => _fileMissingUnitAndDomain;
            private set => SetProperty(ref _fileMissingUnitAndDomain, value, () => FileMissingUnitAndDomain);
        }

        // Reset the UI model to default values
        private void ResetModel()
        {
            // The domain setter already sets the unit list and MS; the next line sets MS again.
            ZUnitDomain = UnitDimension.TIME; // Default to TIME
            ZUnitName = ZUnit.MS; // Default to MS
            FileMissingUnitAndDomain = true;
            DataType = null;
            InlineStart = null;
            InlineStep = null;
            InlineEnd = null;
            CrosslineStart = null;
            CrosslineStep = null;
            CrosslineEnd = null;
            ZStart = null;
            ZStep = null;
            ZEnd = null;
            XOrigin = null;
            YOrigin = null;
            XEndFirstInline = null;
            YEndFirstInline = null;
            XEndFirstCrossline = null;
            YEndFirstCrossline = null;
            XInterval = null;
            YInterval = null;
            XRotation = null;
            YRotation = null;
            NLod = null;
            ValueMin = null;
            ValueMax = null;
            // Goes through the TextualHeader setter and is stored as an empty string.
            TextualHeader = null;
            // Cleared before the encoding is reset, so the encoding setter finds no bytes and does
            // not decode the previous file's header.
            RawTextualHeader = null;
            SelectedTextualHeaderEncoding = CharacterEncoding.EBCDIC;
            CompressionMethod = null;
            OrigInputFileName = null;
            CrsName = null;
        }

        /// <summary>
        /// The reset runs first, so an empty selection, a missing connection, a 2D volume or a read
        /// failure all leave the fields cleared. The reader comes from the factory keyed by the
        /// file URI and is closed with the same key at the end.
        /// </summary>
        private void UpdateModelFromFile()
        {
            try
            {
                ResetModel();
                string fileUri = SelectedInputVolume;
                if (string.IsNullOrEmpty(fileUri))
                {
                    return;
                }

                if (SelectedSourceConnection == null)
                {
                    return;
                }

                var volumeType = GetVolumeDataType(fileUri);
                var reader = VolumeReaderFactory.CreateVolumeReader(fileUri, volumeType, ConnectionString);

                // 2D volumes stop here with a message, and the fields keep their reset values.
                if (reader.Metadata.Is2D)
                {
                    MessageBox.Show("2D volumes are not supported.");
                    return;
                }

                // Must run before ZUnitName is set, because this setter overwrites the unit.
                ZUnitDomain = reader.Metadata.ZUnit;
                // The metadata's unit name is parsed case-sensitively; "MS" gives MS, while an
                // empty or unknown name falls back to MS for TIME and METER otherwise. An invalid
                // domain has already been coerced to TIME by the setter.
                ZUnitName = Enum.TryParse<ZUnit>(reader.Metadata.ZUnitName, out var zUnitName) ? zUnitName : ZUnitDomain == UnitDimension.TIME ? ZUnit.MS : ZUnit.METER;
                // Tested on the raw metadata domain, not the coerced one, so an unknown domain
                // still raises the flag even though TIME is shown.
                FileMissingUnitAndDomain =
                    string.IsNullOrEmpty(reader.Metadata.ZUnitName)
                    || (reader.Metadata.ZUnit != UnitDimension.TIME
                        && reader.Metadata.ZUnit != UnitDimension.DEPTH);

                DataType = reader.Metadata.DataType.ToStringForFeatureClass();
                CompressionMethod = reader.Metadata.CompressionMethod;
                // AnnotationCorners[0] is the first corner and [3] the last; index 0 is the inline
                // and index 1 the crossline annotation. The casts drop any fractional part.
                InlineStart = (int)reader.Metadata.AnnotationCorners[0][0];
                InlineStep = (int)reader.Metadata.AnnotationInc[0];
                InlineEnd = (int)reader.Metadata.AnnotationCorners[3][0];
                CrosslineStart = (int)reader.Metadata.AnnotationCorners[0][1];
                CrosslineStep = (int)reader.Metadata.AnnotationInc[1];
                CrosslineEnd = (int)reader.Metadata.AnnotationCorners[3][1];
                ZStart = reader.Metadata.ZStart;
                ZStep = reader.Metadata.ZInc;
                // Example: ZStart 0, ZStep 4 and Size[2] of 1001 samples give ZEnd = 0 + 4 × 1000
                // = 4000.
                ZEnd = ZStart + ZStep * (reader.Metadata.Size[2] - 1);
                XOrigin = reader.Metadata.Origin[0];
                YOrigin = reader.Metadata.Origin[1];
                // Corners[2] is shown as the end of the first inline and Corners[1] as the end of
                // the first crossline; in each corner index 0 is X and index 1 is Y.
                double[] endFirstInlineCorner = reader.Metadata.Corners[2];
                XEndFirstInline = endFirstInlineCorner[0];
                YEndFirstInline = endFirstInlineCorner[1];
                double[] endFirstCrosslineCorner = reader.Metadata.Corners[1];
                XEndFirstCrossline = endFirstCrosslineCorner[0];
                YEndFirstCrossline = endFirstCrosslineCorner[1];
                // Dividing the origin-to-Corners[1] offset by Size[0] − 1 gives the step between
                // inlines, and dividing the Corners[2] offset by Size[1] − 1 gives the step
                // between crosslines. Example: origin (0,0), Corners[1] at (300,400) and Size[0]
                // of 11 give dx 30 and dy 40. A dimension of size 1 gives infinity or NaN, not an
                // exception.
                double dx = (XEndFirstCrossline.Value - XOrigin.Value) / (reader.Metadata.Size[0] - 1);
                double dy = (YEndFirstCrossline.Value - YOrigin.Value) / (reader.Metadata.Size[0] - 1);
                double dx2 = (XEndFirstInline.Value - XOrigin.Value) / (reader.Metadata.Size[1] - 1);
                double dy2 = (YEndFirstInline.Value - YOrigin.Value) / (reader.Metadata.Size[1] - 1);
                // From the example above, XInterval = √(30² + 40²) = 50.
                XInterval = Math.Sqrt(dx * dx + dy * dy);
                YInterval = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
                // Absolute values keep the angle between 0 and 90 degrees; dx 30 and dy 40 give
                // atan2(40, 30) ≈ 53.13°, and YRotation ≈ 143.13°.
                XRotation = Math.Atan2(Math.Abs(dy), Math.Abs(dx)) * (180.0 / Math.PI);
                YRotation = XRotation + 90;
                NLod = reader.Metadata.NLods;
                ValueMin = reader.Metadata.DataRange[0];
                ValueMax = reader.Metadata.DataRange[1];
                // The bytes are assigned before the encoding, so the encoding setter decodes this
                // file's header.
                RawTextualHeader = reader.Metadata.RawTextualHeader;
                bool isEBCDIC = SeismicFeatureClassUtils.IsEbcdic(RawTextualHeader);
                SelectedTextualHeaderEncoding = isEBCDIC ? CharacterEncoding.EBCDIC : CharacterEncoding.ASCII;
                OrigInputFileName = reader.Metadata.InputFileName;
                // The CRS is read with a separate OpenVDS reader whatever the volume type; if that
                // fails CrsName stays null and the warning stays empty.
                TryGetCrs(fileUri);
                UpdateWarningInfo();

                VolumeReaderFactory.CloseVolumeReader(fileUri);
            }
            catch (Exception ex)
            {
                // Any exception shows its message and logs a generic error; fields set before the
                // failure keep their values.
                MessageBox.Show(ex.Message);
                EventLog.Write(EventLog.EventType.Error, "Unexpected file format.");
            }
        }

        /// <summary>
        /// Opens its own reader, disposed at the end of the using scope. An invalid reader, empty
        /// WKT or any exception leaves CrsName as ResetModel left it.
        /// </summary>
        private void TryGetCrs(string fileUri)
        {
            if (string.IsNullOrEmpty(fileUri))
            {
                return;
            }
            try
            {
                using var vds = new OpenVDSReader(fileUri, ConnectionString);
                if (vds.IsInvalid())
                {
                    return;
                }

                string crsWkt = vds.GetCrsWkt();
                if (string.IsNullOrEmpty(crsWkt))
                {
                    return;
                }

                SpatialReference sr = SpatialReferenceBuilder.CreateSpatialReference(crsWkt);
                CrsName = sr.Name;
            }
            catch (Exception)
            {
                // ignore exceptions, just don't set CrsName
            }
        }

        public string CrsName
        {
            get => _crsName;
            set => SetProperty(ref _crsName, value, () => CrsName);
        }

        public string WarningInfo
        {
            get => _warningInfo;
            set => SetProperty(ref _warningInfo, value, () => WarningInfo);
        }

        /// <summary>
        /// Builds a map from feature-class field names to values; Run writes only the keys that
        /// match a field. ZUnitDomain and ZUnitName come from the pane, so the unit chosen for the
        /// previewed volume is written for every imported volume.
        /// </summary>
        private Dictionary<string, object> CreateSeismicFeatureContent(IVolumeMeta volumeMeta)
        {
            // Computed once here and reused for the original and current sample minimum, maximum,
            // average and deviation.
            var stats = volumeMeta.Statistics();
            // A new Guid is made on each call, so every imported row gets its own Droid. InlMax is
            // start + (n − 1) × step; start 1000, 101 inlines and step 2 give 1200.
            var seismicFeatureContent = new Dictionary<string, object>
            {
                { "SchemaVersion", "4" },
                { "Dimension", "3" },
                { "Droid", Guid.NewGuid().ToString() },
                { "Name", SeismicFeatureClassUtils.GetFileNameWithoutExtension(volumeMeta.InputFileName) },
                { "SeismicZDomain", ZUnitDomain.ToStringForFeatureClass() },
                { "SeismicZUnit", ZUnitName.ToString() },
                { "SampleInterval", volumeMeta.ZInc},
                { "OrigSampleInterval", volumeMeta.ZInc},
                { "NoOfSamplesPerTrace", volumeMeta.Size[2]},
                { "OrigNoOfSamples", volumeMeta.Size[2]},
                { "NInl", volumeMeta.Size[0]},
                { "NCrl", volumeMeta.Size[1]},
                { "InlMin", volumeMeta.AnnotationStart[0]},
                { "CrlMin", volumeMeta.AnnotationStart[1]},
                { "InlStep", volumeMeta.AnnotationInc[0]},
                { "CrlStep", volumeMeta.AnnotationInc[1]},
                { "InlMax", volumeMeta.AnnotationStart[0] + (volumeMeta.Size[0] - 1) * volumeMeta.AnnotationInc[0]},
                { "CrlMax", volumeMeta.AnnotationStart[1] + (volumeMeta.Size[1] - 1) * volumeMeta.AnnotationInc[1]},
                { "DelayRecTime", volumeMeta.ZStart},
                { "OrigSampleMin", stats.MinValue},
                { "OrigSampleMax", stats.MaxValue},
                { "SampleMin", stats.MinValue},
                { "SampleMax", stats.MaxValue},
                { "SampleAvg", stats.Avg},
                { "SampleStdDev", Math.Sqrt(stats.Ssq / stats.Count)},
                { "originX", volumeMeta.Corners[0][0]},
                { "originY", volumeMeta.Corners[0][1]},
                { "endFirstInlineX", volumeMeta.Corners[2][0]},
                { "endFirstInlineY", volumeMeta.Corners[2][1]},
                { "endFirstCrosslineX", volumeMeta.Corners[1][0]},
                { "endFirstCrosslineY", volumeMeta.Corners[1][1]},
                { "Filesize_MB", volumeMeta.FileSize / 1024 / 1024},
                { "SEGYFile", volumeMeta.InputFileName},
                { "LastModified", DateTime.Now.ToString() },
                { "NoOfTraces", volumeMeta.Size[0] * volumeMeta.Size[1] },
                { "TextualFileHeader", SeismicFeatureClassUtils.DecodeTextualHeader(volumeMeta.RawTextualHeader, SeismicFeatureClassUtils.IsEbcdic(volumeMeta.RawTextualHeader))},
                { "Histogram", volumeMeta.Histogram().HistogramToString()}
            };

            double dx = Convert.ToDouble(seismicFeatureContent["InlStep"]) * (Convert.ToDouble(seismicFeatureContent["endFirstCrosslineX"]) - Convert.ToDouble(seismicFeatureContent["originX"])) / (Convert.ToDouble(seismicFeatureContent["InlMax"]) - Convert.ToDouble(seismicFeatureContent["InlMin"]));
            double dy = Convert.ToDouble(seismicFeatureContent["InlStep"]) * (Convert.ToDouble(seismicFeatureContent["endFirstCrosslineY"]) - Convert.ToDouble(seismicFeatureContent["originY"])) / (Convert.ToDouble(seismicFeatureContent["InlMax"]) - Convert.ToDouble(seismicFeatureContent["InlMin"]));
            // The crossline spacing takes the origin to first-inline-end corner over the crossline
            // range; a single-crossline volume divides by zero.
            double crlDx = Convert.ToDouble(seismicFeatureContent["CrlStep"]) * (Convert.ToDouble(seismicFeatureContent["endFirstInlineX"]) - Convert.ToDouble(seismicFeatureContent["originX"])) / (Convert.ToDouble(seismicFeatureContent["CrlMax"]) - Convert.ToDouble(seismicFeatureContent["CrlMin"]));
            double crlDy = Convert.ToDouble(seismicFeatureContent["CrlStep"]) * (Convert.ToDouble(seismicFeatureContent["endFirstInlineY"]) - Convert.ToDouble(seismicFeatureContent["originY"])) / (Convert.ToDouble(seismicFeatureContent["CrlMax"]) - Convert.ToDouble(seismicFeatureContent["CrlMin"]));
            // Added after the initializer because the intervals read back entries already in the
            // dictionary.
            seismicFeatureContent.Add("InlInterval", Math.Sqrt(dx * dx + dy * dy));
            seismicFeatureContent.Add("CrlInterval", Math.Sqrt(crlDx * crlDx + crlDy * crlDy));
            seismicFeatureContent.Add("DataSampleFormatCode", volumeMeta.DataType.ToStringForFeatureClass());

            return seismicFeatureContent;
        }

        private Polygon GetGeometry(IEnumerable<Coordinate3D> coordinates, FeatureClass featureClass)
        {
            // The polyline takes the feature class's spatial reference and keeps Z, so the corner
            // coordinates are read in that reference.
            var polyline = new PolylineBuilder(featureClass.GetDefinition().GetSpatialReference())
            {
                HasZ = true
            };
            polyline.AddPart(coordinates);
            var polygon = polyline.ToGeometry();

            // The convex hull makes the corner order irrelevant; `as` yields null if the hull is
            // not a Polygon.
            return GeometryEngine.Instance.ConvexHull(polygon) as Polygon;
        }

        /// <summary>
        /// An empty InputVolumes list still passes; only null values block the command.
        /// </summary>
        private bool ImportCmdCanExecute(object arg)
        {
            if (InputVolumes == null)
                return false;

            if (SelectedSourceConnection == null)
                return false;

            if (SelectedFeatureClassItem == null)
                return false;

            return true;
        }

        private void ImportCmdExecute(object obj)
        {
            // The job name counts every volume in InputVolumes, not only the previewed one.
            var jobName = $"Importing {InputVolumes.Count} volumes to {SelectedFeatureClassItem.ItemName}";

            // The job manager calls Run later with its own progress reporter; this method returns
            // straight away.
            _jobManager.Add(progress => Run(progress), "SeismicVolume2Feature", jobName);

            // Brings up the message pane, if registered, so the job output is visible.
            FrameworkApplication.DockPaneManager.Find("Cyvelio_UI_MessagePane")?.Activate();
        }

        /// <summary>
        /// Each volume is imported on its own. An exception for one volume is added to
        /// taskResult.Message and the loop moves on to the next.
        /// </summary>
        private TaskResult Run(IProgress<JobProgress> progress = null)
        {
            // Starts as failed with an empty message; an empty message after the loop is the only
            // test for success.
            var taskResult = new TaskResult(false, "");

            // The target database path and class name are read once, before any volume is
            // processed.
            var gdb = SelectedFeatureClassItem.ItemPath;
            var featureClassName = SelectedFeatureClassItem.ItemName;

            for (var i = 0; i < InputVolumes.Count; i++)
            {
                var filename = InputVolumes[i];
                // Progress is reported before each volume: with 4 volumes the steps are 0, 25, 50
                // and 75, and 100 comes after the loop.
                if (progress != null)
                    progress.Report(new JobProgress(
                        (int)(100.0 * i / InputVolumes.Count),
                        $"Importing {filename}..."));

                _logger.LogInformation($"Importing {filename} to {featureClassName} in {gdb}.");

                try
                {
                    var sourceType = GetVolumeDataType(filename);

                    // Use standalone reader to avoid conflicts with live preview reader
                    var reader = VolumeReaderFactory.CreateStandaloneVolumeReader(filename, sourceType, ConnectionString);

                    // The calculator is attached before the metadata is used, so liveTracePolygon
                    // below can use it.
                    if (CalculateLivetrace)
                    {
                        var liveTraceCalculator = new LivetraceCalculator();
                        reader.Metadata.setLiveTraceCalculator(liveTraceCalculator);
                    }

                    // The four corners all sit at ZStart; their order does not matter because
                    // GetGeometry takes the convex hull.
                    var corners = reader.Metadata.Corners;
                    var coordinateList = new List<Coordinate3D>(4)
                    {
                        new Coordinate3D(corners[0][0], corners[0][1], reader.Metadata.ZStart),
                        new Coordinate3D(corners[1][0], corners[1][1], reader.Metadata.ZStart),
                        new Coordinate3D(corners[2][0], corners[2][1], reader.Metadata.ZStart),
                        new Coordinate3D(corners[3][0], corners[3][1], reader.Metadata.ZStart)
                    };

                    // Statistics and the histogram are computed here, off the queued task.
                    var featureDict = CreateSeismicFeatureContent(reader.Metadata);

                    // Geodatabase access must run on the queued task thread; Wait keeps the
                    // reader open until the feature is stored and brings an edit failure to the
                    // catch below.
                    QueuedTask.Run(() =>
                        {
                            _logger.LogInformation("Connecting to filegdb...");
                            using var conn = new TableConnection(gdb, featureClassName);
                            var featureClass = conn.featureClass;
                            var rowBuffer = featureClass.CreateRowBuffer();
                            // originalCRS holds the target feature class's spatial reference as
                            // JSON, not the volume's.
                            featureDict.Add("originalCRS", featureClass.GetDefinition().GetSpatialReference().ToJson());
                            string sanitizedUri = filename.TrimEnd('/');
                            featureDict.Add("URL", new Uri(sanitizedUri, UriKind.Absolute));

                            foreach (var kvp in featureDict)
                            {
                                // Keys with no matching field return -1 and are skipped, so the
                                // table schema decides which attributes are stored.
                                int fieldIndex = rowBuffer.FindField(kvp.Key);
                                if (fieldIndex != -1)
                                {
                                    rowBuffer[fieldIndex] = kvp.Value;
                                }
                            }

                            // CreateRow writes the attribute row first; the shape is set
                            // afterwards and saved by Store.
                            var feature = featureClass.CreateRow(rowBuffer);
                            _logger.LogInformation("Creating polygon...");
                            FeatureClassDefinition def = featureClass.GetDefinition();
                            if (CalculateLivetrace)
                            {
                                // The live-trace polygon is built in the feature class's spatial
                                // reference.
                                var poly = reader.Metadata.liveTracePolygon(def.GetSpatialReference());
                                feature.SetShape(poly);
                            }
                            else
                            {
                                feature.SetShape(GetGeometry(coordinateList, featureClass));
                            }

                            _logger.LogInformation("Storing feature...");
                            feature.Store();
                        }
                    ).Wait();

                    // Dispose the standalone reader after import
                    VolumeReaderFactory.CloseVolumeReader(filename);

                    // Logged only once the queued edit has finished without an exception.
                    _logger.LogInformation($"Data {filename} successfully imported.");
                }
                catch (Exception exception)
                {
                    // Exceptions from Wait arrive as AggregateException, so the message is that
                    // wrapper's text.
                    var msg = $"Data {filename} import failed: {exception.Message}.";
                    // Messages are joined by single spaces: two failures give "Data a import
                    // failed: x. Data b import failed: y."
                    taskResult.Message += (taskResult.Message == "" ? "" : " ") + msg;
                }
            }

            if (progress != null)
                progress.Report(new JobProgress(100, $"{InputVolumes.Count} volumes imported."));

            // Each failed volume leaves its message, and the job reports the failure.
            if (taskResult.Message == "")
            {
                // Also reached when InputVolumes is empty, because no failure message was added.
                taskResult.Success = true;
                taskResult.Message = "Data imported successfully.";
            }
            return taskResult;
        }

        /// <summary>
        /// Flag combination that admits both VDS and ZGY sources.
        /// </summary>
        public SeismicDataFilter VolumeDataFilter => SeismicDataFilter.Vds | SeismicDataFilter.Zgy;
    }
}
