using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio.Models;
using Cyvelio.Services;
using Microsoft.Extensions.Logging;

namespace Cyvelio
{
    /// <summary>
    /// Dock pane opened by the cloud browser's "Convert to VDS": queues one conversion job step per
    /// SEG-Y file or URL, each writing name.vds into the output folder.
    /// </summary>
    public class ConvertSegyToVdsDockpaneViewModel : DockPane
    {
        private const string _dockPaneID = "Cyvelio_ConvertSegyToVdsDockpane";
        private static ConvertSegyToVdsDockpaneViewModel _instance;
        private readonly IJobManager _jobManager = GroundModelCore.Resolve<IJobManager>();
        private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();

        public ConvertSegyToVdsDockpaneViewModel()
        {
            ConvertCommand = new DelegateCommand(ConvertExecute, ConvertCanExecute);
            HeaderFields = new ObservableCollection<HeaderFieldData>(HeaderFieldData.DefaultOverrideTraceHeaders3D);
        }

        public static ConvertSegyToVdsDockpaneViewModel Instance
        {
            get
            {
                // A null result is looked up again on the next call.
                if (_instance == null)
                    _instance = FrameworkApplication.DockPaneManager.Find(_dockPaneID) as ConvertSegyToVdsDockpaneViewModel;
                return _instance;
            }
        }

        internal static void Show()
        {
            Instance?.Activate();
        }

        public ICommand ConvertCommand { get; set; }

        private ObservableCollection<string> _inputFileOrUrls;
        public ObservableCollection<string> InputFileOrUrls
        {
            get => _inputFileOrUrls;
            set => SetProperty(ref _inputFileOrUrls, value, () => InputFileOrUrls);
        }

        private string _selectedInputFileOrUrl;
        public string SelectedInputFileOrUrl
        {
            get => _selectedInputFileOrUrl;
            set
            {
                SetProperty(ref _selectedInputFileOrUrl, value, () => SelectedInputFileOrUrl);
                // A local file proposes its own folder for the output.
                if (!string.IsNullOrEmpty(value) && !Uri.IsWellFormedUriString(value, UriKind.Absolute) && string.IsNullOrEmpty(OutputFolder))
                    OutputFolder = Path.GetDirectoryName(value);
            }
        }

        private ICloudConnectionConfig _selectedInputConnection;
        public ICloudConnectionConfig SelectedInputConnection
        {
            get => _selectedInputConnection;
            set => SetProperty(ref _selectedInputConnection, value, () => SelectedInputConnection);
        }

        private ICloudConnectionConfig _selectedOutputConnection;
        /// <summary>
        /// The connection of the output folder; none means a local folder.
        /// </summary>
        public ICloudConnectionConfig SelectedOutputConnection
        {
            get => _selectedOutputConnection;
            set => SetProperty(ref _selectedOutputConnection, value, () => SelectedOutputConnection);
        }

        private string _outputFolder;
        public string OutputFolder
        {
            get => _outputFolder;
            set => SetProperty(ref _outputFolder, value, () => OutputFolder);
        }

        private bool _is2D;
        /// <summary>
        /// Switching between 2D and 3D puts back the default header fields of that kind.
        /// </summary>
        public bool Is2D
        {
            get => _is2D;
            set
            {
                if (SetProperty(ref _is2D, value, () => Is2D))
                    HeaderFields = new ObservableCollection<HeaderFieldData>(value ? HeaderFieldData.DefaultOverrideTraceHeaders2D : HeaderFieldData.DefaultOverrideTraceHeaders3D);
            }
        }

        private ObservableCollection<HeaderFieldData> _headerFields;
        public ObservableCollection<HeaderFieldData> HeaderFields
        {
            get => _headerFields;
            set => SetProperty(ref _headerFields, value, () => HeaderFields);
        }

        public int LodLevels { get; set; } = 8;
        public string CompressionMethod { get; set; } = "none";
        public double Scale { get; set; }
        public double DelayRecTimeScale { get; set; } = 1.0;
        public string PrimaryKey { get; set; } = "inlinenumber";
        public string SampleUnit { get; set; } = "ms";
        public string CrsWkt { get; set; } = "";
        public bool ConvertFromSecsOfArc { get; set; }

        private bool ConvertCanExecute(object arg)
        {
            return InputFileOrUrls != null && InputFileOrUrls.Count > 0 && !string.IsNullOrEmpty(OutputFolder) && SelectedInputConnection != null;
        }

        private void ConvertExecute(object obj)
        {
            var callbacks = new List<Func<TaskResult>>();
            var details = new List<string>();
            foreach (var input in InputFileOrUrls)
            {
                var name = CloudUtils.ExtractNameFromPathOrUrl(input);
                var output = Uri.IsWellFormedUriString(OutputFolder, UriKind.Absolute)
                    ? OutputFolder.TrimEnd('/') + "/" + Path.ChangeExtension(name, ".vds")
                    : Path.Combine(OutputFolder, Path.ChangeExtension(name, ".vds"));
                details.Add(input + " to " + output + " conversion");
                callbacks.Add(() => RunConversion(input, output));
            }
            _logger.LogInformation($"Converting SEG-Y files: {string.Join(", ", InputFileOrUrls)} to VDS...");
            _jobManager.Add(callbacks.ToArray(), "Segy2Vds", $"Converting {callbacks.Count} segy files to {OutputFolder}", details.ToArray());
            FrameworkApplication.DockPaneManager.Find("Cyvelio_UI_MessagePane")?.Activate();
        }

        /// <summary>
        /// Runs when the job step executes, with the options the pane holds then.
        /// </summary>
        private TaskResult RunConversion(string input, string output)
        {
            var inputConnection = SelectedInputConnection.GetConnectionString();
            if (!SegyToVds.ValidateSegy(input, inputConnection))
                return new TaskResult(false, $"{input} is not a SEG-Y file.");

            // Rows the user left without a name, offset or width are not sent.
            var headerFields = HeaderFields.Where(hf => hf.IsEnabled && !string.IsNullOrEmpty(hf.HeaderName) && hf.HeaderOffset != 0 && hf.HeaderWidth != 0)
                .Select(hf => hf.ToString())
                .ToArray();
            var options = new SegyToVdsRunOptionsBuilder()
                .WithInputFiles(input)
                .WithOutput(output)
                .WithIs2D(Is2D)
                .WithHeaderFields(headerFields)
                .WithLodLevels(LodLevels)
                .WithCompressionMethod(CompressionMethod)
                .WithScale(Scale)
                .WithDelayRecTimeScale(DelayRecTimeScale)
                .WithPrimaryKey(PrimaryKey)
                .WithSampleUnit(SampleUnit)
                .WithInputConnection(inputConnection)
                .WithConnectionString(SelectedOutputConnection?.GetConnectionString() ?? "")
                .WithCrsWkt(CrsWkt)
                .WithConvertFromSecsOfArc(ConvertFromSecsOfArc)
                .Build();

            var result = SegyToVds.Run(options);
            return new TaskResult(result.isSuccess, result.isSuccess ? $"VDS {output} created successfully." : result.errorOrResult);
        }
    }
}
