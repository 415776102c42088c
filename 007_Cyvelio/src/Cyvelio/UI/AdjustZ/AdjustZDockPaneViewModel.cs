/*
 * View model for the Adjust Z dock pane. Three inputs are bound to it: an input feature class
 * (InputFc), a raster and a target file geodatabase. Changing InputFc starts a background
 * inspection through ResolverFactory on the QueuedTask, and its result in _lastResolved is the
 * main gate in CanRun. Run builds an AdjustZRequest, runs AdjustZService on the QueuedTask and
 * streams its progress strings into Messages, while CancelCommand cancels the shared _cts. Every
 * property that a command's CanExecute reads calls CommandManager.InvalidateRequerySuggested, so
 * the buttons re-enable as the inputs change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using Cyvelio.GroundModel.Core;
using Cyvelio.GroundModel.Core.AGSAdjustZ;
using Microsoft.Extensions.Logging;
using IOPath = System.IO.Path;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Cyvelio.UI.AdjustZ
{
    public class AdjustZDockPaneViewModel : DockPane
    {
        public const string DockPaneId = "Cyvelio_AdjustZDockPane";

        private static AdjustZDockPaneViewModel _instance;
        /// <summary>
        /// The pane is looked up by DockPaneId and cached on first success. A null result from Find
        /// is not cached, so the next access tries the lookup again.
        /// </summary>
        public static AdjustZDockPaneViewModel Instance =>
            _instance ?? (_instance = FrameworkApplication.DockPaneManager.Find(DockPaneId) as AdjustZDockPaneViewModel);

        /// <summary>
        /// This does nothing when no pane with DockPaneId can be found.
        /// </summary>
        public static void Create() => Instance?.Activate();

        private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();

        #region Properties

        private ProInputItem _inputFc;
        public ProInputItem InputFc
        {
            get => _inputFc;
            set
            {
                // Only a real change restarts detection, so assigning the same item again leaves
                // the current inspection alone.
                if (SetProperty(ref _inputFc, value))
                {
                    // Fire-and-forget.
                    _ = StartDetectionAsync();
                    // StartDetectionAsync runs synchronously until its first await, so by this
                    // point _lastResolved is already null and InlineInfo reads "Inspecting…". This
                    // requery therefore disables Run immediately.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        private ProInputItem _rasterLayer;
        public ProInputItem RasterLayer
        {
            get => _rasterLayer;
            // The raster and OutputGdb setters requery because CanRun reads both values.
            set { if (SetProperty(ref _rasterLayer, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        private string _outputGdb = "";
        public string OutputGdb
        {
            get => _outputGdb;
            set { if (SetProperty(ref _outputGdb, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        private string _status = "Idle";
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// Receives progress lines, warnings and error details from Run. Run clears it at the start
        /// of each execution.
        /// </summary>
        public ObservableCollection<string> Messages { get; } = new();

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // IsBusy drives all three commands: Browse and Run are off while it is true, and
            // Cancel is on only while it is true.
            set { if (SetProperty(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        #endregion

        #region Commands

        public ICommand BrowseOutputGdbCommand { get; }
        public ICommand RunCommand { get; }
        public ICommand CancelCommand { get; }

        #endregion

        #region Constructor

        public AdjustZDockPaneViewModel()
        {
            BrowseOutputGdbCommand = new DelegateCommand(BrowseOutputGdb, _ => !IsBusy);
            RunCommand = new DelegateCommand(Run, CanRun);
            // The null-conditional makes Cancel a no-op once Run's finally block has cleared _cts.
            CancelCommand = new DelegateCommand(_ => _cts?.Cancel(), _ => IsBusy);
        }

        #endregion

        #region Execution methods

        /// <summary>
        /// The dialog is filtered to file geodatabases. Closing it without confirming leaves
        /// OutputGdb unchanged, and only the first selected item's path is used.
        /// </summary>
        private void BrowseOutputGdb(object obj)
        {
            var openDlg = new OpenItemDialog()
            {
                Title = "Pick target file geodatabase (.gdb)",
                MultiSelect = false,
                BrowseFilter = new BrowseProjectFilter("esri_browseDialogFilters_geodatabases_file")
            };
            if (openDlg.ShowDialog() != true)
                return;

            var item = openDlg.Items?.FirstOrDefault();
            if (item != null)
                OutputGdb  = item.Path;
        }

        private readonly ResolverFactory _resolverFactory = new();

        /// <summary>
        /// Cancellation source for the in-flight detection task. Replaced and
        /// cancelled on each InputFc change so rapid combobox cycling never
        /// races two concurrent inspections against the same input.
        /// </summary>
        private CancellationTokenSource _detectionCts;

        /// <summary>
        /// Each pass takes the token of its own new CancellationTokenSource. A pass that is
        /// superseded during its await sees that token cancelled and returns without touching
        /// _lastResolved or InlineInfo.
        /// </summary>
        private async Task StartDetectionAsync()
        {
            // Cancel any previous-pass detection still in flight — this
            // superseded one should be torn down rather than allowed to
            // race the latest selection's state.
            _detectionCts?.Cancel();
            _detectionCts = new CancellationTokenSource();
            var token = _detectionCts.Token;

            // Pessimistic reset for the new attempt
            _lastResolved = null;
            InlineInfo = "Inspecting…";
            InlineInfoBrush = (Brush)Application.Current.Resources["Esri_TextControlBrush"];
            CommandManager.InvalidateRequerySuggested();

            // With no input, the inline text is cleared and _lastResolved stays null, so Run
            // remains disabled.
            if (_inputFc == null)
            {
                InlineInfo = "";
                return;
            }

            try
            {
                // For example, an ItemPath of C:\data\site.gdb and an ItemName of LOCA combine to
                // C:\data\site.gdb\LOCA.
                string fullPath = IOPath.Combine(_inputFc.ItemPath, _inputFc.ItemName);

                // Resolve runs on the MCT. A null result counts as "not recognised" in the branch
                // below.
                var resolved = await QueuedTask.Run(() => _resolverFactory.Resolve(fullPath));

                // InputFc may have changed during the (potentially slow)
                // inspection — drop the result if we're
                // no longer the latest pass.
                if (token.IsCancellationRequested) return;

                _lastResolved = resolved;
            }
            catch (OperationCanceledException)
            {
                return; // Superseded — leave the newer task's UI alone.
            }
            catch (Exception ex)
            {
                // A failed inspection leaves _lastResolved null, so Run stays disabled and the
                // reason is shown in orange-red.
                InlineInfo = "Inspection failed: " + ex.Message;
                InlineInfoBrush = Brushes.OrangeRed;
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            // This point is reached only by the latest, uncancelled pass.
            if (_lastResolved != null)
            {
                InlineInfo = "Detected: " + _lastResolved.Description;
                InlineInfoBrush = (Brush)Application.Current.Resources["Esri_TextControlBrush"];
            }
            else
            {
                InlineInfo = "Not recognised — input must end in _LOCA, have a _Logs companion, or have Z geometry";
                InlineInfoBrush = Brushes.OrangeRed;
            }
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Every condition must hold. For example, C:\out\Target.GDB passes if that folder exists,
        /// because the extension check ignores case, while C:\out fails. Directory.Exists touches
        /// the disk on each requery.
        /// </summary>
        private bool CanRun(object _) =>
            !IsBusy
            && _lastResolved != null
            && RasterLayer != null
            && !string.IsNullOrWhiteSpace(OutputGdb)
            && System.IO.Directory.Exists(OutputGdb)
            && OutputGdb.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// async void is used because this is a command handler. All failures are caught inside, so
        /// none escape to the caller. Only the two item inputs are re-checked here; the rest of
        /// CanRun is not repeated.
        /// </summary>
        private async void Run(object obj)
        {
            if (InputFc == null || RasterLayer == null) return;

            IsBusy = true;
            Status = "Running…";
            Messages.Clear();

            // Each run gets a fresh source, and this is the one CancelCommand cancels.
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // The Progress is created on the thread that runs the command. Progress<T> posts each
            // report to the synchronization context captured here, which is how Messages.Add
            // reaches the bound collection from MCT work.
            var progress = new Progress<string>(m => Messages.Add(m));

            try
            {
                var req = new AdjustZRequest(
                    LocaFeatureClassPath: IOPath.Combine(InputFc.ItemPath, InputFc.ItemName),
                    RasterDatasetPath: IOPath.Combine(RasterLayer.ItemPath, RasterLayer.ItemName),
                    OutputWorkspacePath: OutputGdb);

                var service = new AdjustZService(new FeatureClassEditor(), new GeoprocessingCopyWorker());
                // The service runs on the MCT (QueuedTask), which the geodatabase edits it
                // makes require.
                var result = await QueuedTask.Run(() => service.RunAsync(req, progress, ct));

                // Warnings are listed only after the service has finished, each tagged with its
                // LocaId.
                foreach (var w in result.Warnings)
                    Messages.Add($"[WARN] {w.LocaId}: {w.Message}");

                Status = $"Done. {result.LocaCountTotal} borehole location(s), {result.LocaCountOutsideRaster} outside raster.";
                Messages.Add($"[DONE] Adjust Z complete — {result.LocaCountTotal} borehole location(s), " +
                             $"{result.LocaCountOutsideRaster} outside raster. " +
                             $"Output: {result.OutputLocaFeatureClassPath}");
                _logger.LogInformation("Adjust Z completed: {Count} borehole location(s), {Outside} outside raster",
                    result.LocaCountTotal, result.LocaCountOutsideRaster);
            }
            catch (OperationCanceledException)
            {
                // Cancelling through ct surfaces here as OperationCanceledException raised from
                // RunAsync.
                Status = "Cancelled — partial output may remain in target.gdb";
                _logger.LogInformation("Adjust Z cancelled by user");
            }
            catch (Exception ex)
            {
                Status = "Failed: " + ex.GetType().Name + ": " + ex.Message;
                _logger.LogError(ex, "Adjust Z failed: {Exception}", ex);
                // Both the summary and the full ToString, which includes the whole inner-exception
                // chain, are written to Messages. The first inner exception is also summarised on
                // its own line.
                Messages.Add("[ERROR] " + ex.GetType().FullName + ": " + ex.Message);
                Messages.Add(ex.ToString());
                if (ex.InnerException != null)
                {
                    Messages.Add("[INNER] " + ex.InnerException.GetType().FullName + ": " + ex.InnerException.Message);
                    Messages.Add(ex.InnerException.ToString());
                }
            }
            finally
            {
                // The finally block always clears busy and drops _cts, whether the run succeeds,
                // fails or is cancelled.
                IsBusy = false;
                _cts = null;
            }
        }

        private CancellationTokenSource _cts;

        private string _inlineInfo = "";
        public string InlineInfo
        {
            get => _inlineInfo;
            private set => SetProperty(ref _inlineInfo, value);
        }

        private Brush _inlineInfoBrush;
        public Brush InlineInfoBrush
        {
            get => _inlineInfoBrush;
            private set => SetProperty(ref _inlineInfoBrush, value);
        }
        
        /// <summary>
        /// This stays null until a detection pass that was not superseded finishes with a
        /// recognised input.
        /// </summary>
        private ResolvedAdjustZInput? _lastResolved;
        #endregion
    }

    internal class AdjustZDockPane_ShowButton : Button
    {
        protected override void OnClick()
        {
            // The same 2D-map guard as the toolbar buttons applies before the pane is activated.
            if (MapView.Active == null
                || MapView.Active.ViewingMode != ArcGIS.Core.CIM.MapViewingMode.Map)
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Please activate a 2D map.");
                return;
            }

            AdjustZDockPaneViewModel.Create();
        }
    }
}
