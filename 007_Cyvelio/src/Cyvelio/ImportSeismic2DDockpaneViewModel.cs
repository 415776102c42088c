/*
 * Reads metadata from one selected 2D VDS input over a cloud connection and shows it in a dock
 * pane, then imports a list of VDS inputs as polyline features into a chosen feature class.
 * Choosing a source connection or a VDS input clears the shown fields and refills them through
 * UpdateModelFromInput. Choosing a feature class or an input rechecks two warnings: the feature
 * class CRS differs from the input CRS, or input file names already exist in the "Name" field. The
 * import command either skips the clashing inputs or deletes the clashing features first, then
 * queues a job whose Run method writes one row per file on the QueuedTask thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Input;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Extensions;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Cyvelio.Models;
using Cyvelio.OpenVds;
using Cyvelio.Services;
using Cyvelio.UI;
using Cyvelio.VolumeReader;
using Microsoft.Extensions.Logging;
using SEGYReader = Cyvelio.SEGYReader;

namespace Cyvelio
{
    /// <summary>
    ///     View model for the Seismic 2D dock pane.
    /// </summary>
    public class ImportSeismic2DDockpaneViewModel : DockPane
    {
        private const string _dockPaneID = "Cyvelio_ImportSeismic2DDockpane";
        private static ImportSeismic2DDockpaneViewModel instance;
        private readonly ILogger _logger;
        /// <summary>
        /// Limits the choices offered in the UI to these two values. ConflictResolutionOptions
        /// lists them in enum declaration order, not in the order of this array.
        /// </summary>
        private static readonly ConflictResolutionOption[] SubsetConflictResolutionOptions = 
        {
            ConflictResolutionOption.Overwrite,
            ConflictResolutionOption.Skip
        };

        private int? _cdpEnd;
        private int? _cdpStart;
        private int? _cdpStep;
        private string _compressionMethod;
        private string _dataType;
        private int? _nLod;
        private string _textualHeader;
        private float? _valueMax;
        private float? _valueMin;
        private float? _zEnd;
        private float? _zStart;
        private float? _zStep;
        private UnitDimension _zUnitDomain;
        private string _zUnitName;
        private string _vdsInputFileName;
        private string _crsName;
        private SEGYReader.CharacterEncoding _selectedTextualHeaderEncoding;
        private ICloudConnectionConfig _selectedSourceConnection;
        private string _warningInfo;
        private ConflictResolutionOption _selectedConflictResolutionOption;
        private ProInputItem _selectedFeatureClassItem;
        private ObservableCollection<string> _vdsInputs;
        private string _selectedVdsInput;
        /// <summary>
        /// Resolved by a field initializer, which runs before the constructor body, so
        /// GroundModelCore must already be able to supply IJobManager when the pane is created.
        /// </summary>
        private readonly IJobManager _jobManager = GroundModelCore.Resolve<IJobManager>();
        /// <summary>
        /// Keeps the undecoded header bytes so that the header can be decoded again when the
        /// encoding selection changes. ResetModel does not clear these bytes.
        /// </summary>
        private byte[] RawTextualHeader { get; set; }

        /// <summary>
        /// The current selected text encoding for the visualization.
        /// It affects how the textual header will be displayed.
        /// </summary>
        public SEGYReader.CharacterEncoding SelectedTextualHeaderEncoding
        {
            get => _selectedTextualHeaderEncoding;
            set
            {
                // Decodes with the incoming value before SetProperty runs, so the header is
                // refreshed even when the encoding equals the stored one. With no header read yet,
                // only the selection changes.
                if (RawTextualHeader is not null)
                {
                    TextualHeader = SeismicFeatureClassUtils.DecodeTextualHeader(RawTextualHeader, value == SEGYReader.CharacterEncoding.EBCDIC);
                }
                SetProperty(ref _selectedTextualHeaderEncoding, value, () => SelectedTextualHeaderEncoding);
            }
        }

        /// <summary>
        /// The currently selected FileServiceConfig.
        /// </summary>
        public ICloudConnectionConfig SelectedSourceConnection
        {
            get => _selectedSourceConnection;
            set
            {
                SetProperty(ref _selectedSourceConnection, value, () => SelectedSourceConnection);
                // Runs after the assignment because UpdateModelFromInput reads
                // SelectedSourceConnection to open the reader.
                UpdateModelFromInput();
            }
        }


        /// <summary>
        /// Warning message.
        /// </summary>
        public string WarningInfo
        {
            get => _warningInfo;
            set => SetProperty(ref _warningInfo, value, () => WarningInfo);
        }

        /// <summary>
        /// Runs when a feature class or input is selected. It clears the warning and stops when no
        /// feature class is selected or no input CRS is known, so the name check also needs a CRS.
        /// It compares the feature class spatial reference name with CrsName, then counts inputs
        /// whose file name without extension equals a "Name" value in the feature class. Example:
        /// inputs "Line1.vds" and "Line2.vds" with an existing "Line1" give one duplicate.
        /// </summary>
        private async void UpdateWarningInfo()
        {
            WarningInfo = string.Empty;
            if (SelectedFeatureClassItem == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(CrsName))
            {
                return;
            }
            // Copied so the background lambdas use the item that was selected at the start, even
            // if the selection changes during an await.
            var featureClassItem = SelectedFeatureClassItem;
            if (!string.IsNullOrEmpty(CrsName))
            {
                SpatialReference crsName = await QueuedTask.Run(() => FeatureClassUtils.GetCrsFromFeatureClass(featureClassItem));
                if (CrsName != crsName.Name)
                {
                    WarningInfo = $"Warning: Feature class CRS ({crsName.Name}) does not match input CRS ({CrsName}).";
                }
            }

            if (VdsInputs?.Count > 0)
            {
                var vdsNames = VdsInputs.Select(SeismicFeatureClassUtils.GetFileNameWithoutExtension);
                var fcNames = (await QueuedTask.Run(() => FeatureClassUtils.GetFieldValues(featureClassItem, "Name" ))).Select(item => item.Item2);
                // Intersect uses default object equality, so a name matches only when the field
                // value is a string equal to it, case-sensitive. Each repeated name is counted
                // once.
                List<object> duplicatedNames = vdsNames.Intersect(fcNames).ToList();
                if (duplicatedNames.Count > 0)
                {
                    // Appended with a newline to any CRS warning set above, so both warnings can
                    // show at once.
                    WarningInfo += $"\nWarning: {duplicatedNames.Count} VDS files with duplicated names found in the feature class:";
                    foreach (var name in duplicatedNames)
                    {
                        WarningInfo += $"\n{name}";
                    }
                }
            }
        }

        /// <summary>
        /// Options for conflict resolution.
        /// </summary>
        public IEnumerable<ConflictResolutionOption> ConflictResolutionOptions => Enum
                                                                                 .GetValues(typeof(ConflictResolutionOption))
                                                                                 .Cast<ConflictResolutionOption>()
                                                                                 .Where(opt =>
                                                                                            SubsetConflictResolutionOptions.Contains(opt));

        /// <summary>
        /// Selected conflict resolution option.
        /// </summary>
        public ConflictResolutionOption SelectedConflictResolutionOption
        {
            get => _selectedConflictResolutionOption;
            set => SetProperty(ref _selectedConflictResolutionOption, value,
                               () => SelectedConflictResolutionOption);
        }

        /// <summary>
        /// Registers the dockpane and related commands.
        /// </summary>
        public ImportSeismic2DDockpaneViewModel()
        {
            _logger = GroundModelCore.Resolve<ILogger>();
            // Set through the property so the bound selector shows Overwrite from the start.
            SelectedConflictResolutionOption = ConflictResolutionOption.Overwrite;
            // ImportCmdCanExecute decides whether the command is enabled. The source connection is
            // checked later, inside ImportExecute.
            ImportCommand = new DelegateCommand(ImportExecute, ImportCmdCanExecute);
        }

        /// <summary>
        ///     Returns an instance of the viewmodel.
        /// </summary>
        public static ImportSeismic2DDockpaneViewModel Instance
        {
            get
            {
                // The lookup result is cached. If Find returns null or a different type, instance
                // stays null and the lookup runs again on the next call.
                instance ??= FrameworkApplication.DockPaneManager.Find(_dockPaneID) as ImportSeismic2DDockpaneViewModel;
                return instance;
            }
        }


        #region Proports

        /// <summary>
        /// Command to import a VDS file.
        /// </summary>
        public ICommand ImportCommand { get; set; }

        /// <summary>
        /// The selected feature class item.
        /// </summary>
        public ProInputItem SelectedFeatureClassItem
        {
            get => _selectedFeatureClassItem;
            set
            {
                SetProperty(ref _selectedFeatureClassItem, value, () => SelectedFeatureClassItem);
                // UpdateWarningInfo is async void, so this setter returns before the CRS and name
                // checks finish. WarningInfo changes later.
                UpdateWarningInfo();
            }
        }

        /// <summary>
        /// Data type package of the file.
        /// </summary>
        public string DataType
        {
            get => _dataType;
            set => SetProperty(ref _dataType, value, () => DataType);
        }

        /// <summary>
        /// Collection of unit dimension options for the Z domain.
        /// </summary>
        public ObservableCollection<UnitDimension> UnitDimensionOptions =>
            new(Enum.GetValues(typeof(UnitDimension)).Cast<UnitDimension>());

        /// <summary>
        /// Unit domain for the z-axis of the data.
        /// </summary>
        public UnitDimension ZUnitDomain
        {
            get => _zUnitDomain;
            set => SetProperty(ref _zUnitDomain, value, () => ZUnitDomain);
        }

        /// <summary>
        /// Name for the unit.
        /// </summary>
        public string ZUnitName
        {
            get => _zUnitName;
            set => SetProperty(ref _zUnitName, value, () => ZUnitName);
        }

        /// <summary>
        /// Number of levels of details.
        /// </summary>
        public int? NLod
        {
            get => _nLod;
            set => SetProperty(ref _nLod, value, () => NLod);
        }

        /// <summary>
        /// Compression method used by the original file.
        /// </summary>
        public string CompressionMethod
        {
            get => _compressionMethod;
            set => SetProperty(ref _compressionMethod, value, () => CompressionMethod);
        }

        /// <summary>
        /// Minimal value of the data.
        /// </summary>
        public float? ValueMin
        {
            get => _valueMin;
            set => SetProperty(ref _valueMin, value, () => ValueMin);
        }

        /// <summary>
        /// Maximal value of the data.
        /// </summary>
        public float? ValueMax
        {
            get => _valueMax;
            set => SetProperty(ref _valueMax, value, () => ValueMax);
        }

        /// <summary>
        /// Starting trace number of the X axis.
        /// </summary>
        public int? CdpStart
        {
            get => _cdpStart;
            set => SetProperty(ref _cdpStart, value, () => CdpStart);
        }

        /// <summary>
        /// Step of trance number in the X axis.
        /// </summary>
        public int? CdpStep
        {
            get => _cdpStep;
            set => SetProperty(ref _cdpStep, value, () => CdpStep);
        }

        /// <summary>
        /// End trace number in the X axis.
        /// </summary>
        public int? CdpEnd
        {
            get => _cdpEnd;
            set => SetProperty(ref _cdpEnd, value, () => CdpEnd);
        }

        /// <summary>
        /// Start of the Z axis.
        /// </summary>
        public float? ZStart
        {
            get => _zStart;
            set => SetProperty(ref _zStart, value, () => ZStart);
        }

        /// <summary>
        /// Step of the Z axis.
        /// </summary>
        public float? ZStep
        {
            get => _zStep;
            set => SetProperty(ref _zStep, value, () => ZStep);
        }

        /// <summary>
        /// End of the Z axis.
        /// </summary>
        public float? ZEnd
        {
            get => _zEnd;
            set => SetProperty(ref _zEnd, value, () => ZEnd);
        }

        /// <summary>
        /// Textual header of the original file.
        /// </summary>
        public string TextualHeader
        {
            get => _textualHeader;
            set
            {
                // Feed the textual header to the UI as 40 rows of 80 characters, just like could be seen in any SEGY reader
                string expandedHeader = null;
                // A non-empty value must hold at least 3200 characters (40 × 80). A shorter value
                // makes Substring throw, and anything past 3200 is dropped. Null or empty stores
                // null. The getter returns the expanded text with line breaks, not the value that
                // was passed in.
                if (!String.IsNullOrEmpty(value))
                {
                    var singleString = new StringBuilder();
                    for (var i = 0; i < 40; ++i)
                    {
                        var line = value.Substring(i * 80, 80);
                        singleString.Append(line + Environment.NewLine);
                    }

                    expandedHeader = singleString.ToString();
                }

                SetProperty(ref _textualHeader, expandedHeader, () => TextualHeader);
            }
        }

        /// <summary>
        /// VDS file to be imported.
        /// </summary>
        public string VdsInputFileName
        {
            get => _vdsInputFileName;
            set => SetProperty(ref _vdsInputFileName, value, () => VdsInputFileName);
        }

        /// <summary>
        /// List of VDS files to be imported.
        /// </summary>
        public ObservableCollection<string> VdsInputs
        {
            get => _vdsInputs;
            set => SetProperty(ref _vdsInputs, value, () => VdsInputs);
        }

        /// <summary>
        /// Selected VDS input file.
        /// </summary>
        public string SelectedVdsInput
        {
            get => _selectedVdsInput;
            set
            {
                SetProperty(ref _selectedVdsInput, value, () => SelectedVdsInput);
                // UpdateModelFromInput is synchronous, so CrsName already holds the new input's
                // CRS when the warning check starts.
                UpdateModelFromInput();
                UpdateWarningInfo();
            }
        }
        private bool EnsureMandatoryFields() => true;

        /// <summary>
        /// Name for the crs.
        /// </summary>
        public string CrsName
        {
            get => _crsName;
            set => SetProperty(ref _crsName, value, () => CrsName);
        }

        #endregion

        /// <summary>
        /// Clears every displayed metadata field so a failed or rejected read shows no stale
        /// values. ZUnitDomain goes back to LengthOrDepth because it cannot be null.
        /// VdsInputFileName and RawTextualHeader are left as they were.
        /// </summary>
        private void ResetModel()
        {
            ZUnitDomain = UnitDimension.LengthOrDepth;
            ZUnitName = null;

            DataType = null;
            NLod = null;

            ValueMin = null;
            ValueMax = null;

            CdpStart = null;
            CdpStep = null;
            CdpEnd = null;

            ZStart = null;
            ZStep = null;
            ZEnd = null;

            TextualHeader = null;
            CompressionMethod = null;
            CrsName = null;
        }

        /// <summary>
        /// Update the model used to visualize VDS files from the currently selected path.
        /// </summary>
        private void UpdateModelFromInput()
        {
            // Default in case of early return.
            ResetModel();

            // Either missing selection leaves the fields reset and opens no reader.
            if (SelectedVdsInput == null) return;
            if (SelectedSourceConnection is null) return;

            // We *should* have a valid connection
            var connectionStr = SelectedSourceConnection.GetConnectionString();
            OpenVDSReader vds = null;
            try
            {
                // A reader that fails to open is only logged. The pane stays reset and no message
                // is shown.
                vds = new OpenVDSReader(SelectedVdsInput, connectionStr);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error reading VDS file.");
                return;
            }

            // Data that is not 2D is rejected with a message box, and the reader is closed before
            // returning.
            if (!vds.Is2D())
            {
                MessageBox.Show("Only 2D VDS data supported.");
                vds.Close();
                return;
            }

            // Update fields
            ZUnitDomain = vds.ZUnit;
            ZUnitName = vds.ZUnitName;

            var dataType = vds.DataType;
            DataType = $"{dataType.ToString()}";

            NLod = (int?)vds.NLods;

            ValueMin = vds.DataRange[0];
            ValueMax = vds.DataRange[1];

            // The first annotation axis is treated as the trace (CDP) axis. Its corners give the
            // start and end, and its increment gives the step.
            CdpStart = (int?)vds.AnnotationCorners[0][0];
            CdpStep = (int?)vds.AnnotationInc[0];
            CdpEnd = (int?)vds.AnnotationCorners[0][1];

            ZStart = vds.ZStart;
            ZStep = vds.ZInc;
            // Derives the last Z sample from the sample count on the second axis. Example: ZStart
            // 0, ZStep 4 and Size[1] 1001 give 0 + 4 × 1000 = 4000.
            ZEnd = ZStart + ZStep * (vds.Size[1] - 1);

            VdsInputFileName = vds.InputFileName;
            // Stored before the encoding is chosen below, because that setter decodes these bytes
            // into TextualHeader.
            RawTextualHeader = vds.RawTextualHeader;
            CompressionMethod = vds.CompressionMethod;
            var crsString = vds.CRS;
            if (!string.IsNullOrEmpty(crsString))
            {
                // A CRS string that cannot be parsed is logged as a warning. CrsName then stays
                // null, and UpdateWarningInfo returns early.
                try
                {
                    var crsName = SpatialReferenceBuilder.CreateSpatialReference(crsString);
                    CrsName = crsName.Name;
                }
                catch (Exception)
                {
                    _logger.LogWarning($"No CRS found in {SelectedVdsInput}");
                }
            }

            // Detects the encoding from the raw bytes and assigns it through the setter, which
            // also produces the displayed header.
            SelectedTextualHeaderEncoding = SeismicFeatureClassUtils.IsEbcdic(RawTextualHeader) ?
                SEGYReader.CharacterEncoding.EBCDIC :
                SEGYReader.CharacterEncoding.ASCII;

            vds.Close();
        }

        /// <summary>
        /// Enables import only when at least one input is listed and a feature class is chosen.
        /// </summary>
        private bool ImportCmdCanExecute(object arg)
        {
            if (VdsInputs == null || VdsInputs.Count == 0) return false;
            if (SelectedFeatureClassItem == null) return false;

            return true;
        }

        /// <summary>
        /// Checks the required fields and the connection, then finds the input names that already
        /// exist in the feature class. It handles the clashes according to the selected option,
        /// queues the import job and brings up the message pane. The deletions for Overwrite finish
        /// before the job is queued.
        /// </summary>
        private async void ImportExecute(object obj)
        {
            if (!EnsureMandatoryFields())
            {
                _logger.LogWarning("Mandatory fields are not set.");
                return;
            }

            // Convert VDS to Feature Class
            var featureClassItem = SelectedFeatureClassItem;
            if (SelectedSourceConnection is null)
            {
                _logger.LogWarning("No source connection selected.");
                return;
            }
            var connectionStr = SelectedSourceConnection.GetConnectionString();

            // The count covers all listed inputs, even when Skip later imports fewer.
            var msg = $"Importing {VdsInputs.Count} vds data to {featureClassItem.Name}.";
            _logger.LogInformation(msg);

            IEnumerable<string> vdsNames = VdsInputs.Select(SeismicFeatureClassUtils.GetFileNameWithoutExtension);
            var fieldValues = await QueuedTask.Run(() => FeatureClassUtils.GetFieldValues(featureClassItem, "Name" ));
            IEnumerable<object> fcNames = fieldValues.Select(item => item.Item2);
            // Uses the same name matching as UpdateWarningInfo. fieldValues pairs each feature's
            // first item with its "Name" value, and the first item is used to delete it below.
            List<object> duplicatedNames = vdsNames.Intersect(fcNames).ToList();


            switch (SelectedConflictResolutionOption)
            {
                case ConflictResolutionOption.Skip:
                {
                    // Keeps only inputs whose file name without extension is not already in the
                    // feature class. Example: inputs Line1.vds and Line2.vds with "Line1" present
                    // leave only Line2.vds.
                    var filteredVdsInputs = VdsInputs
                                           .Where(input =>
                                                      !duplicatedNames.Contains(
                                                                                SeismicFeatureClassUtils
                                                                                   .GetFileNameWithoutExtension(
                                                                                                                input)))
                                           .ToArray();

                    // When every input clashes, nothing is queued and the message pane is not
                    // activated.
                    if (filteredVdsInputs.Length == 0)
                    {
                        _logger.LogWarning("All VDS files are duplicated. Nothing to import.");
                        return;
                    }

                    // The filtered array is built now, so later changes to VdsInputs do not change
                    // what this job imports.
                    _jobManager.Add(
                                    (IProgress<JobProgress> progress)
                                        => Run(filteredVdsInputs, connectionStr,
                                               featureClassItem, progress), "Vds2Feature", msg);
                    break;
                }
                case ConflictResolutionOption.Overwrite:
                default:
                {
                    // Deletes every feature whose name clashes, including several features with
                    // the same name. Each deletion runs in its own awaited QueuedTask, one after
                    // another.
                    var itemsToDelete = fieldValues.Where(item => duplicatedNames.Contains(item.Item2)).ToArray();
                    foreach (var item in itemsToDelete)
                    {
                        _logger.LogInformation($"Deleting {item.Item2}...");
                        await QueuedTask.Run(() => { FeatureClassUtils.DeleteFeature(featureClassItem, item.Item1); });
                    }
                    _jobManager.Add(
                                    (IProgress<JobProgress> progress)
                                        => Run(VdsInputs.ToArray(), connectionStr, featureClassItem,
                                               progress), "Vds2Feature", msg);
                    break;
                }
            }

            // Brings up the message pane so the user can follow the queued job.
            var messagePane = FrameworkApplication.DockPaneManager.Find("Cyvelio_UI_MessagePane");
            messagePane?.Activate();
        }

        /// <summary>
        /// Job body. For each file it reports progress and builds the attribute values. It then
        /// creates a row on the QueuedTask thread, sets its polyline, and waits before moving to
        /// the next file. Progress is the share of files already done: with 4 files, the third one
        /// reports 100 × 2 / 4 = 50. An exception stops the remaining files. Rows already written
        /// stay, and the result has Success false with the error message.
        /// </summary>
        private TaskResult Run(string[] vdsFiles,
                               string connectionStr, ProInputItem seismicFeatureClass,
                               IProgress<JobProgress> progress)
        {
            var retval = new TaskResult(false, "");

            try
            {
                var cnt = 0;

                foreach (string vdsFile in vdsFiles)
                {
                    _logger.LogInformation($"Importing {vdsFile}...");
                    progress?.Report(new JobProgress((int)(100.0 * cnt / vdsFiles.Length),
                                                     $"converting {vdsFile}"));

                    // Attributes are read from the VDS on the job's own thread, before the edit is
                    // queued.
                    var fields =
                        SeismicFeatureClassUtils.CreateSeismicLineFieldsFromVds(
                                                                                vdsFile, connectionStr);

                    // Wait blocks the job thread until this edit finishes. Files are therefore
                    // written one at a time, and an exception inside the lambda reaches the catch
                    // below.
                    QueuedTask.Run(() =>
                                   {
                                       using var fc = ProInputItemLoader.instance.getFeatureClassConnection(
                                                                                                            seismicFeatureClass);
                                       var featureClass = fc.featureClass;
                                       var rowBuffer = featureClass.CreateRowBuffer();
                                       foreach (var field in fields)
                                       {
                                           // Keys with no matching field in the feature class are
                                           // skipped, because FindField returns -1 for them.
                                           var fieldIndex = rowBuffer.FindField(field.Key);
                                           if (fieldIndex != -1) rowBuffer[fieldIndex] = field.Value;
                                       }

                                       // add it to the table
                                       var feature = featureClass.CreateRow(rowBuffer);

                                       // The geometry is built after the row is created. If the
                                       // polyline is empty or has zero length, the row keeps its
                                       // attributes but gets no shape or Store call.
                                       Polyline polyline =
                                           SeismicFeatureClassUtils.CreateSeismicLineGeometryFromVds(
                                                                                                     vdsFile,
                                                                                                     connectionStr, featureClass);
                                       if (polyline.IsEmpty || polyline.Length == 0.0)
                                       {
                                           _logger.LogWarning(
                                                              $"No valid geometry found in {vdsFile}");
                                       }
                                       else
                                       {
                                           feature.SetShape(polyline);
                                           feature.Store();
                                       }

                                       // Refreshes the layer data source after each file, for an
                                       // item that has a map URI.
                                       if (seismicFeatureClass.MapUri != "")
                                           LayerUtils.updateDataSource(seismicFeatureClass);
                                   }).Wait();

                    _logger.LogInformation($"{vdsFile} imported successfully.");
                    // Counted only after a file succeeds, so progress reflects completed files.
                    ++cnt;
                }

                // Reports 100% once all files have been written.
                progress?.Report(new JobProgress(100, $"{vdsFiles.Length} vds data imported successfully."));

                retval.Success = true;
                retval.Message = "Data successfully imported.";
            }
            catch (Exception e)
            {
                var msg = $"Data import failed: {e.Message}.";
                retval.Message = msg;
            }

            return retval;
        }

        /// <summary>
        ///     Show the DockPane.
        /// </summary>
        internal static void Show()
        {
            // Does nothing if the pane has not been created.
            var pane = FrameworkApplication.DockPaneManager.Find(_dockPaneID);
            if (pane != null)
                pane.Activate();
        }
    }
}
