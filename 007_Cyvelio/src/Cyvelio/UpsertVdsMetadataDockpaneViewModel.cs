/*
 * Backs a dock pane that rewrites the TraceVerticalOffsets metadata of one or more 2D VDS
 * datasets. The datasets are given as a semicolon-separated list of local paths or URLs. Setting
 * InputFileNames or SegyFileUrl guesses a matching connection from the connection service's list,
 * and the chosen connection decides whether its picker is enabled. RunCommand queues one job task
 * per input through IJobManager. Each task opens its VDS, computes new offsets by a constant, by
 * scaling the stored ones, or from a SEG-Y trace header field, and writes them back; ViewCmd shows
 * the first input's stored offsets in a table window.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio.Models;
using Cyvelio.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using OpenVDSInterop;
using static Cyvelio.Segy;
using SegyInterop;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace Cyvelio
{
    public class UpsertVdsMetadataDockpaneViewModel : DockPane
    {
        /// <summary>
        /// Instance looks the dock pane up by this ID through DockPaneManager.Find; it has to equal
        /// the ID the dock pane is registered under, or Instance stays null.
        /// </summary>
        private const string _dockPaneID = "Cyvelio_UpsertVdsMetadataDockpane";

        /// <summary>
        /// Filled lazily by Instance; while the lookup yields null, ??= leaves it null and the next
        /// access looks again.
        /// </summary>
        private static UpsertVdsMetadataDockpaneViewModel _instance = null;
        /// <summary>
        /// When resolution yields null the constructor returns at once, so no commands are created
        /// and both connection lists stay null.
        /// </summary>
        private readonly ICloudConnectionService _cloudConnectionService;

        /// <summary>
        /// Resolved by field initialization, which runs before the constructor body.
        /// </summary>
        private readonly IJobManager _jobManager = GroundModelCore.Resolve<IJobManager>();
        private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();

        private string _inputFileNames;
        public string InputFileNames
        {
            get => _inputFileNames;
            // The value must not be null, since it is split directly. Only the first trimmed
            // ';'-separated entry is examined: for "a.vds ; b.vds" that is "a.vds".
            set
            {
                _inputFileNames = value;

                string[] fileNames = value.Split(';', StringSplitOptions.TrimEntries);
                if (fileNames.Length > 0)
                {
                    string targetVds = fileNames[0];

                    // An absolute, well-formed URI is treated as a cloud location; anything else
                    // goes down the local-path branch.
                    if (Uri.IsWellFormedUriString(targetVds, UriKind.Absolute))
                    {
                        // targetVds is a cloud url
                        int lastSlashIndex = targetVds.LastIndexOf('/');
                        if (lastSlashIndex != -1)
                        {
                            string dirUrl = targetVds.Substring(0, lastSlashIndex + 1);
                        }
                    }
                    else
                    {
                        // targetVds is a local file path
                        SelectedInputConnection = InputConnections.First(conn => conn.Provider == CloudProvider.Local);
                        string dirPath = Path.GetDirectoryName(fileNames[0]);
                    }

                    // Runs after either branch, so SelectedInputConnection ends up holding the
                    // connection guessed from targetVds against InputConnections, and its setter
                    // updates IsSourceConnectionEnabled.
                    ICloudConnectionConfig cloudConfig = CloudUtils.GuessCloudConnectionConfigFromUrl(targetVds, InputConnections);
                    SelectedInputConnection = cloudConfig;

                    using OpenVDSWrapper vdsLoader = new(targetVds);
                    // The list is replaced by exactly one fixed key, TraceVerticalOffsets,
                    // whatever dataset was named.
                    this.MetadataList = [new(new OpenVDSWrapper.MetadataKeyInfo
                    {
                        Name = "TraceVerticalOffsets",
                        Type = "BLOB",
                        Category = "TraceCoordinates"
                    })];

                    // Selecting that key lets ViewCanExecute pass its null check and supplies the
                    // Name used by the View column header and the Run messages.
                    SelectedMetadataKey = this.MetadataList.FirstOrDefault(m => string.Equals(m.Name, "TraceVerticalOffsets"));
                }

                // Raised last, after the connection and metadata properties derived from the new
                // value are set.
                NotifyPropertyChanged(nameof(InputFileNames));
            }
        }

        private ObservableCollection<ICloudConnectionConfig> _inputConnections;
        public ObservableCollection<ICloudConnectionConfig> InputConnections
        {
            get => _inputConnections;
            set
            {
                _inputConnections = value;
                NotifyPropertyChanged(nameof(InputConnections));
            }
        }


        private ICloudConnectionConfig _selectedInputConnection;
        public ICloudConnectionConfig SelectedInputConnection
        {
            get => _selectedInputConnection;
            set
            {
                _selectedInputConnection = value;
                // The picker is disabled only for a non-null local connection: Local gives false,
                // while a cloud connection or null gives true.
                IsSourceConnectionEnabled = !(value != null && value.Provider == CloudProvider.Local);
                NotifyPropertyChanged(nameof(SelectedInputConnection));
            }
        }

        private bool _isSourceConnectionEnabled = false;
        public bool IsSourceConnectionEnabled
        {
            get => _isSourceConnectionEnabled;
            set
            {
                _isSourceConnectionEnabled = value;
                NotifyPropertyChanged(nameof(IsSourceConnectionEnabled));
            }
        }

        private ObservableCollection<ICloudConnectionConfig> _segyConnections;
        public ObservableCollection<ICloudConnectionConfig> SegyConnections
        {
            get => _segyConnections;
            set
            {
                _segyConnections = value;
                NotifyPropertyChanged(nameof(SegyConnections));
            }
        }

        private bool _isSegyConnectionEnabled;
        public bool IsSegyConnectionEnabled
        {
            get => _isSegyConnectionEnabled;
            set
            {
                _isSegyConnectionEnabled = value;
                NotifyPropertyChanged(nameof(IsSegyConnectionEnabled));
            }
        }

        private ICloudConnectionConfig _selectedSegyConnection;
        public ICloudConnectionConfig SelectedSegyConnection
        {
            get => _selectedSegyConnection;
            set
            {
                _selectedSegyConnection = value;
                // Same rule as on the input side: false only when a local connection is selected.
                IsSegyConnectionEnabled = !(value != null && value.Provider == CloudProvider.Local);
                NotifyPropertyChanged(nameof(SelectedSegyConnection));
            }
        }

        private ObservableCollection<VdsMetadataKeyWrapper> _metadataList;
        public ObservableCollection<VdsMetadataKeyWrapper> MetadataList
        {
            get => _metadataList;
            set
            {
                _metadataList = value;
                NotifyPropertyChanged(nameof(MetadataList));
            }
        }
        /// <summary>
        /// ViewCanExecute returns false while this is null; ViewExecute and the Run path read its
        /// Name.
        /// </summary>
        private VdsMetadataKeyWrapper _selectedMetadataKey;
        public VdsMetadataKeyWrapper SelectedMetadataKey
        {
            get => _selectedMetadataKey;
            set
            {
                _selectedMetadataKey = value;
                NotifyPropertyChanged(nameof(SelectedMetadataKey));
            }
        }


        /// <summary>
        /// RunUpsert casts the selected width to int and passes it as the width of the header field
        /// it reads.
        /// </summary>
        private ObservableCollection<FieldWidth> _fieldWidthList = [FieldWidth.Two, FieldWidth.Four];
        public ObservableCollection<FieldWidth> FieldWidthList
        {
            get => _fieldWidthList;
            set
            {
                _fieldWidthList = value;
                NotifyPropertyChanged(nameof(FieldWidthList));
            }
        }
        private FieldWidth _selectedFieldWidth;
        public FieldWidth SelectedFieldWidth
        {
            get => _selectedFieldWidth;
            set
            {
                _selectedFieldWidth = value;
                NotifyPropertyChanged(nameof(SelectedFieldWidth));
            }
        }

        /// <summary>
        /// Each entry matches one case of the switch in RunUpsert, where Constant shares its branch
        /// with default.
        /// </summary>
        private ObservableCollection<CalculationMethod> _calculationMethods = [CalculationMethod.Constant, CalculationMethod.Scale, CalculationMethod.UseTraceHeader];
        public ObservableCollection<CalculationMethod> CalculationMethods
        {
            get => _calculationMethods;
            set
            {
                _calculationMethods = value;
                NotifyPropertyChanged(nameof(CalculationMethods));
            }
        }
        private CalculationMethod _selectedCalculationMethod;
        public CalculationMethod SelectedCalculationMethod
        {
            get => _selectedCalculationMethod;
            set
            {
                _selectedCalculationMethod = value;
                NotifyPropertyChanged(nameof(SelectedCalculationMethod));
            }
        }

        /// <summary>
        /// With the Constant method, every trace offset is set to this value and the stored offsets
        /// are ignored.
        /// </summary>
        private double _constantValue;
        public double ConstantValue
        {
            get => _constantValue;
            set => SetProperty(ref _constantValue, value, () => ConstantValue);
        }

        /// <summary>
        /// With the Scale method, each stored offset is multiplied by this factor: offsets [10, 20]
        /// with 0.5 become [5, 10].
        /// </summary>
        private double _scaleValue;
        public double ScaleValue
        {
            get => _scaleValue;
            set => SetProperty(ref _scaleValue, value, () => ScaleValue);
        }

        /// <summary>
        /// Header byte location of the field read for each trace by the UseTraceHeader method; the
        /// constructor sets it to 109.
        /// </summary>
        private int _traceBytePosition;
        public int TraceBytePosition
        {
            get => _traceBytePosition;
            set => SetProperty(ref _traceBytePosition, value, () => TraceBytePosition);
        }

        public ICommand BrowseInputFileCommand { get; set; }

        private string _segyFileUrl;
        public string SegyFileUrl
        {
            get => _segyFileUrl;
            set
            {
                _segyFileUrl = value;
                // The guess searches InputConnections. RefreshConnections builds that list from
                // the same connection values as SegyConnections, so the result is also one of the
                // SEG-Y choices.
                ICloudConnectionConfig cloudConfig = CloudUtils.GuessCloudConnectionConfigFromUrl(value, InputConnections);
                SelectedSegyConnection = cloudConfig;
                NotifyPropertyChanged(nameof(SegyFileUrl));
            }
        }
        public ICommand BrowseSegyCmd { get; set; }

        public ICommand OpenInScannerCommand { get; set; }

        public ICommand NewConnectionCmd { get; set; }
        public ICommand ViewCmd { get; set; }
        public ICommand RunCommand { get; set; }

        public UpsertVdsMetadataDockpaneViewModel()
        {
            _cloudConnectionService = GroundModelCore.Resolve<ICloudConnectionService>();
            if (_cloudConnectionService is null)
            {
                return;
            }
            // Every ServiceChanged event rebuilds both connection lists through
            // RefreshConnections.
            _cloudConnectionService.ServiceChanged += RefreshConnections;

            // These defaults select the Constant method with value 0, so a Run before any change
            // sets every offset to 0.
            SelectedCalculationMethod = CalculationMethod.Constant;
            ConstantValue = 0.0;
            ScaleValue = 1;
            TraceBytePosition = 109;
            SelectedFieldWidth = FieldWidth.Two;

            IsSegyConnectionEnabled = false;
            IsSourceConnectionEnabled = false;

            BrowseInputFileCommand = new DelegateCommand(SelectInputDataFileExecute);
            BrowseSegyCmd = new DelegateCommand(SelectSegyFileExecute);
            NewConnectionCmd = new DelegateCommand(NewConnectionCmdExecute);
            // Run and View get CanExecute predicates, and both predicates open the first input VDS
            // each time they are evaluated.
            RunCommand = new DelegateCommand(RunExecute, RunCanExecute);
            ViewCmd = new DelegateCommand(ViewExecute, ViewCanExecute);

            // Fills both connection lists once at start; the early return above ensures the
            // service is non-null here.
            RefreshConnections(null, null);
        }

        /// <summary>
        /// Cancelling leaves SegyFileUrl unchanged; a chosen file goes through the SegyFileUrl
        /// setter, which also guesses its connection.
        /// </summary>
        private void SelectSegyFileExecute(object obj)
        {
            OpenFileDialog dialog = new()
            {
                Filter = "SEGY files (*.sgy)|*.sgy|All files (*.*)|*.*"
            };

            bool? result = dialog.ShowDialog();
            if (result != true)
            {
                return;
            }

            SegyFileUrl = dialog.FileName;
        }

        /// <summary>
        /// Opens the first input with the selected connection's string on every evaluation. View is
        /// allowed only when a key is selected and the dataset holds vertical offsets.
        /// </summary>
        private bool ViewCanExecute(object arg)
        {
            if (this.SelectedMetadataKey is null)
            {
                return false;
            }
            string firstInput = GetFirstInput();
            if (string.IsNullOrEmpty(firstInput))
            {
                return false;
            }

            using OpenVDSWrapper vdsLoader = new (firstInput, SelectedInputConnection?.GetConnectionString());
            if (vdsLoader.GetVerticalOffsets() is null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a table of trace index and offset from the first input's stored offsets: offsets
        /// [0.0, 4.5] give the rows (0, 0.0) and (1, 4.5).
        /// </summary>
        private void ViewExecute(object obj)
        {
            string firstInput = GetFirstInput();
            if (string.IsNullOrEmpty(firstInput))
            {
                return;
            }

            using OpenVDSWrapper vdsLoader = new(firstInput, SelectedInputConnection?.GetConnectionString());
            double[] traceOffsets = vdsLoader.GetVerticalOffsets();
            using DataTable table = new DataTable();
            table.Columns.Add("TraceId", typeof(int));
            // The offset column is headed with the selected key's name.
            table.Columns.Add(SelectedMetadataKey.Name, typeof(double)); 

            for (int i = 0; i < traceOffsets.Length; i++)
            {
                table.Rows.Add(i, traceOffsets[i]);
            }

            VdsMetadataViewWindow dialog = new()
            {
                DataContext = table
            };
            // Show opens the window without blocking, so the dock pane stays usable while the
            // window is open.
            dialog.Show();
        }

        /// <summary>
        /// Returns null for a null or empty InputFileNames, otherwise the first trimmed entry. That
        /// entry is empty when the text starts with ';', and every caller treats empty like null.
        /// </summary>
        private string GetFirstInput()
        {
            if (string.IsNullOrEmpty(InputFileNames))
            {
                return null;
            }
            string[] fileNames = InputFileNames.Split(';', StringSplitOptions.TrimEntries);
            return fileNames.FirstOrDefault();
        }

        private void RunExecute(object obj)
        {
            string[] targets = InputFileNames.Split(';', StringSplitOptions.TrimEntries);
            if (targets.Length == 0)
            {
                return;
            }

            string message = $"Converting SEG-Y files: {InputFileNames} to netCDF...";

            _logger.LogInformation(message);

            // Tasks are only queued here. Each one calls RunUpsert when the job manager runs it,
            // so the method, values and connections are read at run time, not when queued.
            List<Func<TaskResult>> tasks = [];
            List<string> taskMessages = [];
            foreach (var inputVds in targets)
            {
                taskMessages.Add($"Upsert {SelectedMetadataKey.Name} in {inputVds}.");
                // The foreach variable is fresh on each iteration, so each closure keeps its own
                // path.
                tasks.Add(() => { return RunUpsert(inputVds); });
            }

            if (tasks.Count > 0)
            {
                // Task messages line up with the tasks, one per input and in the same order.
                _jobManager.Add(tasks.ToArray(), "UpsertVdsMetadata", $"Upserting {SelectedMetadataKey.Name} on {tasks.Count} vds files", taskMessages.ToArray());
                // The null-conditional call skips activation when the message pane is not found.
                ArcGIS.Desktop.Framework.FrameworkApplication.DockPaneManager.Find("Cyvelio_UI_MessagePane")?.Activate();
            }
        }

        /// <summary>
        /// Opens the dataset, rejects anything not 2D, computes one offset per trace and writes the
        /// array back, returning a TaskResult for the job manager.
        /// </summary>
        private TaskResult RunUpsert(string inputVds)
        {
            using OpenVDSWrapper vdsLoader = new(inputVds, SelectedInputConnection?.GetConnectionString());

            if (vdsLoader is null)
            {
                return new TaskResult(false, $"Failed to open {inputVds}.");
            }

            // Checked for every input here, because RunCanExecute looks only at the first input.
            if (!vdsLoader.Is2D())
            {
                return new TaskResult(false, $"Upsert {SelectedMetadataKey.Name} failed in {inputVds}. 3D VDS is not supported.");
            }

            double[] offsets = vdsLoader.GetVerticalOffsets();
            // Without stored offsets, a zero-filled array sized by axis descriptor 1's count is
            // used: a count of 500 gives 500 zeros, and Scale then keeps them all 0.
            if (offsets == null)
            {
                offsets = new double[vdsLoader.GetAxisDescriptor(1).count];
            }
            // The trace count also limits how many SEG-Y headers are read, so header i is paired
            // with trace i.
            int traceCount = offsets.Length;

            switch (this.SelectedCalculationMethod)
            {
                case CalculationMethod.Scale:
                    offsets = offsets.Select(offset => offset * ScaleValue).ToArray();
                    break;
                case CalculationMethod.UseTraceHeader:
                    {
                        // Byte order is detected from the SEG-Y file first and then passed to the
                        // loader that reads the headers.
                        bool isLittleEndian = SegyToVds.IsLittleEndian(SegyFileUrl, SelectedSegyConnection.GetConnectionString());

                        using SegyLoader segyLoader = new(SegyFileUrl, SelectedSegyConnection.GetConnectionString(), isLittleEndian);

                        // Reads traceCount headers starting at trace 0 in one call.
                        byte[][] traceHeaders = segyLoader.GetTraceHeaders(0, traceCount);
                        for (int tId = 0; tId < traceCount; tId++)
                        {
                            byte[] traceHeader = traceHeaders[tId];

                            // Reads the user-chosen field at TraceBytePosition with the selected
                            // width.
                            int fieldValue = segyLoader.ReadFieldFromHeader(traceHeader, TraceBytePosition, (int)SelectedFieldWidth);

                            // Get the time scalar field
                            int scalarOffsetByte = segyLoader.ReadFieldFromHeader(traceHeader, TraceHeaderFields.TimeScalar.ByteLocation, (int)TraceHeaderFields.TimeScalar.FieldWidth);

                            // ApplyScalar combines the raw integer, converted to double, with the
                            // trace's time scalar field before the result becomes the offset.
                            double value = SEGYFilter.ApplyScalar(Convert.ToDouble(fieldValue), scalarOffsetByte);
                            offsets[tId] = value;
                        }
                        break;
                    }
                case CalculationMethod.Constant:
                default:
                    // Constant and any unlisted method both fill every slot with ConstantValue.
                    Array.Fill(offsets, ConstantValue);
                    break;
            }

            vdsLoader.SetVerticalOffsets(offsets);
            bool success = true;
            // Runs after the write, so the cached reader for this path is invalidated only once
            // the new offsets are stored.
            SeismicRasterCache.InvalidateReader(inputVds);
            string resultMessage = success ? $"{SelectedMetadataKey.Name} upsert successfully in {inputVds}." : $"Upsert {SelectedMetadataKey.Name} failed in {inputVds}.";
            return new TaskResult(success, resultMessage);
        }

        /// <summary>
        /// Requires input text, a selected input connection and, for UseTraceHeader, a SEG-Y path.
        /// It then opens only the first input and enables Run when that input is 2D.
        /// </summary>
        private bool RunCanExecute(object arg)
        {
            if (string.IsNullOrEmpty(InputFileNames))
            {
                return false;
            }
            if (SelectedInputConnection == null)
            {
                return false;
            }
            if (SelectedCalculationMethod == CalculationMethod.UseTraceHeader &&
                string.IsNullOrEmpty(SegyFileUrl))
            {
                return false;
            }
            string firstInput = GetFirstInput();
            if (string.IsNullOrEmpty(firstInput))
            {
                return false;
            }
            using OpenVDSWrapper vdsLoader = new (firstInput, SelectedInputConnection.GetConnectionString());
            if (vdsLoader is null)
            {
                return false;
            }
            if (!vdsLoader.Is2D())
            {
                return false;
            }
            return true;
        }

        private void RefreshConnections(object sender, ServiceChangedEventArgs e)
        {
            // Both lists are rebuilt as new collections from the service's current connections;
            // the selected connections are not reset here.
            InputConnections = new ObservableCollection<ICloudConnectionConfig>(_cloudConnectionService.Connections.Values);
            SegyConnections = new ObservableCollection<ICloudConnectionConfig>(_cloudConnectionService.Connections.Values);
        }

        /// <summary>
        /// The chosen files are joined with ';' into InputFileNames, whose setter guesses a
        /// connection and sets up the metadata key.
        /// </summary>
        private void SelectInputDataFileExecute(object obj)
        {
            // Show file dialog to select input data file.
            Microsoft.Win32.OpenFileDialog dlg = new()
            {
                Filter = "VDS files (*.vds)|*.vds|All files (*.*)|*.*",
                Multiselect = true
            };

            bool? result = dlg.ShowDialog();
            if (result != true)
            {
                return;
            }
            InputFileNames = string.Join(";", dlg.FileNames);
            // Replaces the guessed connection with the local one. First throws
            // InvalidOperationException when InputConnections holds no connection with the Local
            // provider.
            SelectedInputConnection = InputConnections.First(conn => conn.Provider == CloudProvider.Local);
        }

        /// <summary>
        /// Once the login dialog is accepted, the last of the service's connection values is
        /// selected. Parameter "NewConnectionForSource" makes it the input connection, any other
        /// string makes it the SEG-Y connection, and a non-string parameter selects nothing.
        /// </summary>
        private void NewConnectionCmdExecute(object obj)
        {
            CloudLoginDialog dialog = new();
            bool? result = dialog.ShowDialog();
            if (result != true)
            {
                return;
            }

            if (obj is string)
            {
                switch (obj as string)
                {
                    case "NewConnectionForSource":
                        SelectedInputConnection = _cloudConnectionService.Connections.Values.LastOrDefault();
                        break;
                    default:
                        SelectedSegyConnection = _cloudConnectionService.Connections.Values.LastOrDefault();
                        break;
                }
            }
        }


        /// <summary>
        /// Get the singleton instance of the dockpane.
        /// </summary>
        /// <returns>The singleton instance of <see cref="UpsertVdsMetadataDockpaneViewModel"/>. Returns null if dockpane not found.</returns>
        public static UpsertVdsMetadataDockpaneViewModel Instance => 
            _instance ??= FrameworkApplication.DockPaneManager.Find(_dockPaneID) as UpsertVdsMetadataDockpaneViewModel;

        /// <summary>
        /// Shows the UpsertVdsMetadata dockpane.
        /// </summary>
        internal static void Show()
        {
            // Nothing is activated when the dock pane cannot be found.
            Instance?.Activate();
        }
    }
}
