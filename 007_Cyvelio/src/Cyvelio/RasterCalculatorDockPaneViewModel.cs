/*
 * Holds the raster calculator's inputs as bindable properties. The Calculate command is enabled
 * once raster A, an output folder and a file name are set. It queues Calculate on the job manager
 * and brings up the message pane. Calculate opens the rasters, copies the current settings into
 * RasterCalculationParameters, and runs RasterCalculatorService. It then logs the outcome and
 * returns it as a TaskResult. Instance finds the pane through the dock pane manager.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Cyvelio
{
    /// <summary>
    /// Dock pane of the raster calculator: rasters A and B, the operation, the extent and cell-size
    /// policies and an output GeoTIFF in a folder. Calculate queues the calculation of
    /// RasterCalculatorService as a background job.
    /// </summary>
    internal class RasterCalculatorDockPaneViewModel : DockPane
    {
        /// <summary>
        /// Instance looks the pane up by this id, so it must match the id the pane is registered
        /// under.
        /// </summary>
        private const string _dockPaneID = "Cyvelio_RasterCalculatorDockPane";
        private static RasterCalculatorDockPaneViewModel instance = null;

        private readonly IJobManager _jobManager = GroundModelCore.Resolve<IJobManager>();
        private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();

        public RasterCalculatorDockPaneViewModel()
        {
            CalculateCommand = new DelegateCommand(CalculateCommandExecute, CalculateCommandCanExecute);
        }

        #region Binding Properties

        private ProInputItem _rasterA;
        private ProInputItem _rasterB;
        /// <summary>
        /// Defaults are A minus B, with extent and cell size taken from the first raster, a
        /// constant of 1 and a NoData value of -9999. Both output strings start empty, so the
        /// command stays disabled until they are filled.
        /// </summary>
        private RasterCalculatorOperation _operation = RasterCalculatorOperation.SubtractAB;
        private RasterExtentType _extentType = RasterExtentType.FirstOf;
        private RasterCellSizeType _cellSizeType = RasterCellSizeType.FirstOf;
        private double _constantValue = 1;
        private string _customExpression = "";
        private bool _treatNoDataAsZero;
        private double _outputNoDataValue = -9999;
        private string _outputWorkspace = "";
        private string _outputRasterFile = "";

        public ICommand CalculateCommand { get; }

        /// <summary>
        /// Each list enumerates every value of its enum, so a new enum member appears in the
        /// choices without further code.
        /// </summary>
        public IEnumerable<RasterCalculatorOperation> Operations => Enum.GetValues(typeof(RasterCalculatorOperation)).Cast<RasterCalculatorOperation>();
        public IEnumerable<RasterExtentType> ExtentTypes => Enum.GetValues(typeof(RasterExtentType)).Cast<RasterExtentType>();
        public IEnumerable<RasterCellSizeType> CellSizeTypes => Enum.GetValues(typeof(RasterCellSizeType)).Cast<RasterCellSizeType>();

        public ProInputItem RasterA { get => _rasterA; set => SetProperty(ref _rasterA, value); }
        public ProInputItem RasterB { get => _rasterB; set => SetProperty(ref _rasterB, value); }
        public RasterCalculatorOperation Operation { get => _operation; set => SetProperty(ref _operation, value); }
        public RasterExtentType ExtentType { get => _extentType; set => SetProperty(ref _extentType, value); }
        public RasterCellSizeType CellSizeType { get => _cellSizeType; set => SetProperty(ref _cellSizeType, value); }
        public double ConstantValue { get => _constantValue; set => SetProperty(ref _constantValue, value); }
        public string CustomExpression { get => _customExpression; set => SetProperty(ref _customExpression, value); }
        public bool TreatNoDataAsZero { get => _treatNoDataAsZero; set => SetProperty(ref _treatNoDataAsZero, value); }
        public double OutputNoDataValue { get => _outputNoDataValue; set => SetProperty(ref _outputNoDataValue, value); }
        /// <summary>The folder the output GeoTIFF is written to; the service refuses a geodatabase.</summary>
        public string OutputWorkspace { get => _outputWorkspace; set => SetProperty(ref _outputWorkspace, value); }
        public string OutputRasterFile { get => _outputRasterFile; set => SetProperty(ref _outputRasterFile, value); }

        #endregion

        /// <summary>The service checks the rest (raster B for two-raster operations, the expression).</summary>
        private bool CalculateCommandCanExecute(object arg)
        {
            // A value of only spaces counts as empty, so "  " as a folder keeps the command
            // disabled.
            return RasterA != null && !string.IsNullOrWhiteSpace(OutputWorkspace) && !string.IsNullOrWhiteSpace(OutputRasterFile);
        }

        private void CalculateCommandExecute(object obj)
        {
            // The job calls Calculate when it runs, and Calculate reads the properties at that
            // time. Changes made in the pane before the job starts are therefore used, while the
            // job's description keeps the values from the click.
            _jobManager.Add(progress => Calculate(progress), "RasterCalculator", $"{Operation} into {OutputRasterFile} in {OutputWorkspace}");

            // If the message pane is not found, the job is still queued and nothing is activated.
            FrameworkApplication.DockPaneManager.Find("Cyvelio_UI_MessagePane")?.Activate();
        }

        /// <summary>Opens the input rasters and runs the calculation; a failure comes back in the TaskResult.</summary>
        internal TaskResult Calculate(IProgress<JobProgress> progress = null)
        {
            // Both connections are disposed when Calculate returns, after the service has finished
            // with the rasters. Without raster B the second connection is null and RasterB is
            // passed as null.
            using var connectionA = ProInputItemLoader.instance.getRasterConnection(RasterA);
            using var connectionB = RasterB == null ? null : ProInputItemLoader.instance.getRasterConnection(RasterB);
            var parameters = new RasterCalculationParameters
            {
                RasterA = connectionA.getRaster(),
                RasterB = connectionB?.getRaster(),
                Operation = Operation,
                ExtentType = ExtentType,
                CellSizeType = CellSizeType,
                ConstantValue = ConstantValue,
                CustomExpression = CustomExpression,
                TreatNoDataAsZero = TreatNoDataAsZero,
                OutputNoDataValue = OutputNoDataValue,
                OutputWorkspace = OutputWorkspace,
                OutputRasterFile = OutputRasterFile,
            };
            // The service reports failure as a false flag with a message, which is logged and
            // passed back in the TaskResult instead of being thrown.
            var (success, message) = new RasterCalculatorService(_logger).PerformCalculation(parameters, progress);
            if (success)
                _logger?.LogInformation($"Raster calculation written to {parameters.OutputRasterFile} in {OutputWorkspace}.");
            else
                _logger?.LogError($"Raster calculation failed: {message}");
            return new TaskResult(success, message);
        }

        #region Properties

        public static RasterCalculatorDockPaneViewModel Instance
        {
            get
            {
                // Only a found pane is cached; a null result means Find is tried again next time.
                instance ??= FrameworkApplication.DockPaneManager.Find(_dockPaneID) as RasterCalculatorDockPaneViewModel;
                return instance;
            }
        }

        #endregion

        internal static void Show()
        {
            // When no pane is found, Show does nothing.
            Instance?.Activate();
        }
    }
}
