using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using Autofac;
using Cyvelio.GroundModel.Core;
using Cyvelio.GroundModel.Core.CsvScanner;
using Cyvelio.GroundModel.Core.CsvScanner.Las;
using Cyvelio.GroundModel.Core.CsvScanner.Output;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Cyvelio.CsvScanner;

internal class LasScannerPaneViewModel : TOCMapPaneProviderPane
{
    private const string _viewPaneID = "Cyvelio_LasScannerPane";

    // Guards against re-entrancy from OnFileItemPropertyChanged when the
    // header CheckBox's binding writes IsCheckedForImport for every file
    // as the user clicks the master checkbox.
    private bool _bulkSettingAllChecked;

    const int PreviewRowCount = 10;
    private CsvImportFileItem _selectedFile;
    private int _selectedTabIndex;
    private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();

    public ObservableCollection<CsvImportFileItem> Files { get; } = [];
    public ObservableCollection<CoordinatePreviewRow> PreviewRows { get; } = [];

    private CancellationTokenSource _scanCts;

    private string _currentScanStatus = string.Empty;

    private bool _isScanInFlight;

    private bool _isImportInFlight;

    private string _currentImportStatus = string.Empty;

    private string _targetGdbPath;

    private SpatialReferenceItem _targetSpatialReference;

    /// <summary>
    /// Tickbox for the per-batch "Overwrite existing tables" knob. When
    /// true, each import drops any same-named data table and any
    /// same-named sections table before inserting the new records. Default
    /// false so a re-run on the same GDB doesn't silently destroy data.
    /// </summary>
    private bool _overwriteExistingTables;

    private string _wellsFcPath;

    /// <summary>
    /// All point feature classes in the picked GDB whose schema includes
    /// the case-insensitive WellId + WellName text columns. Re-populated
    /// whenever the GDB is picked so the user's ComboBox always reflects
    /// the current target geodatabase.
    /// </summary>
    public ObservableCollection<string> WellsFcCandidates { get; } = [];

    // Output geometry kind. Default = Points (every row becomes a standalone
    // Point feature). When set to MultiPoint / Polyline / Polygon, the
    // import groups rows by GeometryGroupByField and emits one geometry
    // per group.
    private OutputGeometryKind _outputGeometryKind = OutputGeometryKind.Points;

    private bool _skipRowsWithAnomalies;

    private string _geometryGroupByField;

    private string _fixedXText;

    private string _fixedYText;

    public LasScannerPaneViewModel(CIMView view) : base(view)
    {
        _dockUnderMapView = true;
        MapPropertyChangedEvent.Subscribe(OnMapPropertyChanged);
        // Recompute the Import-tab state whenever the per-file ticks or
        // states change, or the user adds/removes files. Subscribe here
        // once and rebind per-file in OnFilesCollectionChanged.
        Files.CollectionChanged += OnFilesCollectionChanged;
    }

    private void OnFilesCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (CsvImportFileItem f in e.OldItems)
            {
                f.PropertyChanged -= OnFileItemPropertyChanged;
            }
        }
        if (e.NewItems != null)
        {
            foreach (CsvImportFileItem f in e.NewItems)
            {
                f.PropertyChanged += OnFileItemPropertyChanged;
            }
        }
        // Attach and detach happen per item, so only files in Files keep this pane's handler.
        RefreshLiveImportState();
    }

    private void OnFileItemPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Per-file refreshes are suppressed during the header bulk write; the bulk setter
        // refreshes once at the end.
        if (_bulkSettingAllChecked)
        {
            // The master header CheckBox is iterating; its setter refreshes
            // the live import state once the whole batch has been applied.
            return;
        }
        // Refresh on any property that influences Import eligibility.
        switch (e.PropertyName)
        {
            case nameof(CsvImportFileItem.IsCheckedForImport):
            case nameof(CsvImportFileItem.State):
            case nameof(CsvImportFileItem.IsZAssigned):
            case nameof(CsvImportFileItem.XMnemonic):
            case nameof(CsvImportFileItem.YMnemonic):
            case nameof(CsvImportFileItem.LasManualXText):
            case nameof(CsvImportFileItem.LasManualYText):
                RefreshLiveImportState();
                break;
        }
    }
    internal static LasScannerPaneViewModel Create(MapView mapView)
    {
        var viewState = new CIMGenericView { ViewType = _viewPaneID };
        // The map URI is stored in the view properties so InitializeAsync can read it back when
        // the pane is created.
        viewState.ViewProperties = new Dictionary<string, object> {["MAPURI"] = mapView.Map.URI};
        CIMView cimView = viewState;
        return FrameworkApplication.Panes.Create(_viewPaneID, new object[] { cimView }) as LasScannerPaneViewModel;
    }

    public override CIMView ViewState
    {
        get
        {
            // InstanceID is stamped on each read, so the saved view state always carries the
            // current pane instance.
            _cimView.InstanceID = (int)InstanceID;
            return _cimView;
        }
    }

    protected override async Task InitializeAsync()
    {
        if (((CIMGenericView)_cimView).ViewProperties is IDictionary<string, object> props &&
            props.TryGetValue("MAPURI", out var mapUriObj) &&
            mapUriObj is string mapUri)
        {
            // The map URI is set before base initialization, so the pane is bound to its map
            // before the base class initializes.
            await SetMapURI(mapUri);
        }
        await base.InitializeAsync();
    }

    protected override Task UninitializeAsync()
    {
        // Matches the subscription in the constructor.
        MapPropertyChangedEvent.Unsubscribe(OnMapPropertyChanged);
        return base.UninitializeAsync();
    }

    private void OnMapPropertyChanged(MapPropertyChangedEventArgs args)
    {
        UpdateCaption(args.Maps[0].Name);
    }

    private void UpdateCaption(string mapName)
    {
        Caption = "LAS Import : " + mapName;
    }

    /// <summary>
    /// Currently-selected file, or null if nothing is selected.
    /// </summary>
    public CsvImportFileItem SelectedFile
    {
        get => _selectedFile;
        set
        {
            var previous = _selectedFile;
            // previous is captured before SetProperty overwrites the field, so the old file's
            // handlers can be detached.
            if (SetProperty(ref _selectedFile, value, () => SelectedFile))
            {
                // Detach before attach, so a file reselected later does not get doubled handlers.
                UnsubscribeFromFile(previous);
                SubscribeToFile(value);
                NotifyPropertyChanged(nameof(SelectedFileColumns));
                NotifyPropertyChanged(nameof(SelectedFileSupportsGroupedGeometry));
                NotifyPropertyChanged(nameof(IsGroupByEnabled));
                // Switching the inspected file changes the preview summary.
                RefreshLiveImportState();
                RebuildPreviewRows();
            }
        }
    }

    private void SubscribeToFile(CsvImportFileItem file)
    {
        if (file == null) return;
        file.PropertyChanged += OnSelectedFilePropertyChanged;
        file.Anomalies.CollectionChanged += OnSelectedFileAnomaliesChanged;
        foreach (var a in file.Anomalies) a.PropertyChanged += OnSelectedFileAnomalyItemChanged;
        file.Columns.CollectionChanged += OnSelectedFileColumnsChanged;
        foreach (var c in file.Columns) c.PropertyChanged += OnSelectedFileColumnItemChanged;
    }

    private void UnsubscribeFromFile(CsvImportFileItem file)
    {
        if (file == null) return;
        file.PropertyChanged -= OnSelectedFilePropertyChanged;
        file.Anomalies.CollectionChanged -= OnSelectedFileAnomaliesChanged;
        foreach (var a in file.Anomalies) a.PropertyChanged -= OnSelectedFileAnomalyItemChanged;
        file.Columns.CollectionChanged -= OnSelectedFileColumnsChanged;
        foreach (var c in file.Columns) c.PropertyChanged -= OnSelectedFileColumnItemChanged;
    }

    private void OnSelectedFilePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Raised on every property change of the selected file, before the filter below picks the
        // properties that also rebuild the preview rows.
        NotifyPropertyChanged(nameof(PostScanPreview));
        // Any manual-X/Y flip, constant-value edit, elevation setting or
        // re-scan changes the X/Y/Z values the preview table shows.
        switch (e.PropertyName)
        {
            case nameof(CsvImportFileItem.ReferenceZToElevation):
            case nameof(CsvImportFileItem.ElevationMnemonic):
            case nameof(CsvImportFileItem.IsManualXSelected):
            case nameof(CsvImportFileItem.IsManualYSelected):
            case nameof(CsvImportFileItem.IsManualZSelected):
            case nameof(CsvImportFileItem.LasManualElevationText):
            case nameof(CsvImportFileItem.ElevationReference):
            case nameof(CsvImportFileItem.FlipZSign):
            case nameof(CsvImportFileItem.XMnemonic):
            case nameof(CsvImportFileItem.YMnemonic):
            case nameof(CsvImportFileItem.LasManualXText):
            case nameof(CsvImportFileItem.LasManualYText):
            case nameof(CsvImportFileItem.FixedXText):
            case nameof(CsvImportFileItem.FixedYText):
            case nameof(CsvImportFileItem.FixedZText):
            case nameof(CsvImportFileItem.ScanResult):
            case nameof(CsvImportFileItem.IsZAssigned):
            case nameof(CsvImportFileItem.LasNullText):
                RebuildPreviewRows();
                break;
        }
    }

    private void OnSelectedFileAnomalyItemChanged(object sender, PropertyChangedEventArgs e)
    {
        // A per-anomaly action change alters the preview's skipped-row tally.
        NotifyPropertyChanged(nameof(PostScanPreview));
    }

    private void OnSelectedFileColumnItemChanged(object sender, PropertyChangedEventArgs e)
    {
        NotifyPropertyChanged(nameof(PostScanPreview));
        // A role flip changes which columns feed the X/Y/Z preview.
        if (e.PropertyName == nameof(ColumnEditState.Role))
        {
            RebuildPreviewRows();
        }
    }

    private void OnSelectedFileAnomaliesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Subscribe new anomaly rows and unsubscribe removed ones.
        if (e.OldItems != null)
            foreach (AnomalyEditState a in e.OldItems) a.PropertyChanged -= OnSelectedFileAnomalyItemChanged;
        if (e.NewItems != null)
            foreach (AnomalyEditState a in e.NewItems) a.PropertyChanged += OnSelectedFileAnomalyItemChanged;
        // Adding/removing anomalies changes PostScanPreview's tally.
        NotifyPropertyChanged(nameof(PostScanPreview));
    }

    private void OnSelectedFileColumnsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (ColumnEditState c in e.OldItems) c.PropertyChanged -= OnSelectedFileColumnItemChanged;
        if (e.NewItems != null)
            foreach (ColumnEditState c in e.NewItems) c.PropertyChanged += OnSelectedFileColumnItemChanged;
        // Rebuilt here because adding or removing columns can move the X/Y/Z indices.
        NotifyPropertyChanged(nameof(PostScanPreview));
        RebuildPreviewRows();
    }

    public IEnumerable<ColumnEditState> SelectedFileColumns => SelectedFile?.Columns ?? Enumerable.Empty<ColumnEditState>();

    /// <summary>
    /// True when the currently-selected file is not LAS - drives whether the
    /// grouped-geometry radios are enabled. MultiPoint / Polyline / Polygon
    /// output doesn't apply to LAS files.
    /// </summary>
    public bool SelectedFileSupportsGroupedGeometry => SelectedFile is { IsLas: false };

    /// <summary>
    /// Controls the lower-right tab strip. Index 4 is the Post-Scan Findings
    /// tab, index 0 the first settings tab.
    /// </summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetProperty(ref _selectedTabIndex, value, () => SelectedTabIndex);
    }

    /// <summary>
    /// Human-readable progress text shown next to the spinner while a scan
    /// is in flight. Empty when idle. Updated from the IProgress&lt;ScanProgress&gt;
    /// that the scan task captures.
    /// </summary>
    public string CurrentScanStatus
    {
        get => _currentScanStatus;
        private set => SetProperty(ref _currentScanStatus, value, () => CurrentScanStatus);
    }

    /// <summary>
    /// True while one or more files are being scanned. Drives the spinner's
    /// IsBusy binding and the Cancel button's IsEnabled.
    /// </summary>
    public bool IsScanInFlight
    {
        get => _isScanInFlight;
        private set => SetProperty(ref _isScanInFlight, value, () => IsScanInFlight);
    }

    /// <summary>
    /// True while one or more files are being written to the GDB. Drives the
    /// import spinner's IsBusy binding.
    /// </summary>
    public bool IsImportInFlight
    {
        get => _isImportInFlight;
        private set => SetProperty(ref _isImportInFlight, value, () => IsImportInFlight);
    }

    /// <summary>
    /// Live progress text shown next to the spinner while an import is in
    /// flight. Updated from the IProgress&lt;ImportProgress&gt; the write task
    /// captures.
    /// </summary>
    public string CurrentImportStatus
    {
        get => _currentImportStatus;
        private set => SetProperty(ref _currentImportStatus, value, () => CurrentImportStatus);
    }

    /// <summary>
    /// Cancels the in-flight scan batch. The loop picks up the cancellation
    /// flag at the next file boundary and the running scan unwinds via its
    /// token.
    /// </summary>
    public ICommand CancelScanCommand => new RelayCommand(
        () => _scanCts?.Cancel(),
        () => true);

    /// <summary>
    /// Target file geodatabase path. Set when the user clicks "Pick GDB…".
    /// </summary>
    public string TargetGdbPath
    {
        get => _targetGdbPath;
        set
        {
            if (SetProperty(ref _targetGdbPath, value, () => TargetGdbPath))
            {
                RefreshLiveImportState();
                // Fire-and-forget; the candidate list fills in once the background schema probe
                // finishes.
                _ = RefreshWellsFcCandidatesAsync();
            }
        }
    }

    /// <summary>
    /// Spatial reference applied to the output feature class. Set via the
    /// toolbar Browse button (CoordinateSystemAddin.UI.CoordSysDialog).
    /// Required before importing a file with at least one X/Y/Z column.
    /// </summary>
    public SpatialReferenceItem TargetSpatialReference
    {
        get => _targetSpatialReference;
        set
        {
            if (SetProperty(ref _targetSpatialReference, value, () => TargetSpatialReference))
            {
                NotifyPropertyChanged(nameof(TargetSpatialReferenceName));
                // Picking an SR (or clearing it) toggles Import's CanExecute
                // for files with X/Y/Z.
                RefreshLiveImportState();
            }
        }
    }

    /// <summary>
    /// Friendly name displayed in the read-only SR box, or a placeholder when
    /// no SR has been picked yet.
    /// </summary>
    public string TargetSpatialReferenceName =>
        _targetSpatialReference?.Name ?? "<not set>";

    public ICommand PickTargetSpatialReferenceCommand => new RelayCommand(() =>
    {
        var dialog = new CoordinateSystemAddin.UI.CoordSysDialog();
        dialog.ShowDialog();
        if (dialog.SpatialReference == null)
            return;
        ArcGIS.Core.Geometry.SpatialReference sr = dialog.SpatialReference;
        TargetSpatialReference = new SpatialReferenceItem(sr.Name, sr.Wkid);
    }, true);

    public ICommand MapPreviewCommand => new RelayCommand(
        async () => await ExecuteMapPreviewAsync(),
        CanExecuteMapPreview);

    private bool CanExecuteMapPreview()
    {
        var file = SelectedFile;
        // Map Preview needs a scan and a picked SR, because the points are built in that SR's
        // WKID.
        if (file?.ScanResult == null)
        {
            return false;
        }
        if (TargetSpatialReference == null)
        {
            return false;
        }
        if (file.IsLas)
        {
            var metaX = CoordinateResolver.Resolve(file.XMnemonic, file.LasManualXText, file.ScanResult.MetadataBlock);
            var metaY = CoordinateResolver.Resolve(file.YMnemonic, file.LasManualYText, file.ScanResult.MetadataBlock);
            // A LAS file previews as a single point at its resolved well location.
            return metaX != null && metaY != null;
        }

        int? xCol = file.Columns.FirstOrDefault(c => c.Role == ColumnRole.X)?.Index;
        int? yCol = file.Columns.FirstOrDefault(c => c.Role == ColumnRole.Y)?.Index;
        int? zCol = file.Columns.FirstOrDefault(c => c.Role == ColumnRole.Z)?.Index;
        var kind = new ColumnRoleAssignment(xCol, yCol, zCol).Kind;
        // Non-LAS files need both X and Y columns; Z-only or X-only tagging cannot be plotted.
        return kind == GeometryKind.XY || kind == GeometryKind.XYZ;
    }

    private async Task ExecuteMapPreviewAsync()
    {
        var file = SelectedFile;
        if (file?.ScanResult == null || TargetSpatialReference == null)
        {
            return;
        }

        var scan = file.ScanResult;
        var coords = new List<Coordinate2D>();

        if (file.IsLas)
        {
            double? metaX = CoordinateResolver.Resolve(file.XMnemonic, file.LasManualXText, scan.MetadataBlock);
            double? metaY = CoordinateResolver.Resolve(file.YMnemonic, file.LasManualYText, scan.MetadataBlock);
            if (metaX == null || metaY == null)
            {
                MessageBox.Show(
                    "Map Preview: X or Y could not be resolved from the Well Info tab.",
                    "Map Preview",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            coords.Add(new Coordinate2D(metaX.Value, metaY.Value));
        }
        else
        {
            GeometryConfig geom = BuildGeometryConfig(file);
            // Fixed X/Y from the file replace the column for every row; when the text does not
            // parse, the column is used instead.
            double? fixedX = file.IsManualXSelected ? TryParseFixedCoordinate(file.FixedXText) : null;
            double? fixedY = file.IsManualYSelected ? TryParseFixedCoordinate(file.FixedYText) : null;
            int skipped = 0;
            // Unlike the preview table, every data row is plotted, not just the first
            // PreviewRowCount.
            for (int i = 0; i < scan.DataRows.Count; i++)
            {
                IReadOnlyList<string> row = scan.DataRows[i];
                if (!TryResolveX(row, geom, fixedX, scan.DecimalSeparator, out double x))
                {
                    skipped++;
                    continue;
                }
                if (!TryResolveY(row, geom, fixedY, scan.DecimalSeparator, out double y))
                {
                    skipped++;
                    continue;
                }
                coords.Add(new Coordinate2D(x, y));
            }

            if (coords.Count == 0)
            {
                MessageBox.Show(
                    $"No previewable points: every row's X/Y failed to parse ({skipped} skipped).",
                    "Map Preview",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
        }

        await QueuedTask.Run(() =>
        {
            MapView mapView = MapView.Active;
            if (mapView == null)
            {
                MessageBox.Show(
                    "Open a map view first — Map Preview plots into the active Pro map.",
                    "Map Preview",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            Map map = mapView.Map;
            string layerName = "LAS Preview – " + Path.GetFileNameWithoutExtension(file.Path);
            // Previews for the same file name replace each other instead of stacking layers in the
            // map.
            foreach (var stale in map.FindLayers(layerName, true).OfType<GraphicsLayer>().ToList())
            {
                map.RemoveLayer(stale);
            }

            GraphicsLayer graphicsLayer = LayerFactory.Instance.CreateLayer<GraphicsLayer>(new GraphicsLayerCreationParams
            {
                Name = layerName
            }, map);

            SpatialReference sr = SpatialReferenceBuilder.CreateSpatialReference(TargetSpatialReference.Wkid);

            var symbol = SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.RedRGB);
            symbol.SetSize(6);
            // All points go into one multipoint graphic, so the layer holds a single element per
            // preview.
            var multipoint = MultipointBuilderEx.CreateMultipoint(coords, sr);
            graphicsLayer.AddElement(new CIMMultipointGraphic
            {
                Symbol = symbol.MakeSymbolReference(),
                Multipoint = multipoint
            });
            graphicsLayer.ClearSelection();

            // Zooming is skipped when the view is not ready yet; the layer is still added.
            if (mapView.IsReady)
            {
                mapView.ZoomTo(graphicsLayer, false);
            }
        });
    }

    private static bool TryResolveX(
        IReadOnlyList<string> row,
        GeometryConfig geom,
        double? fixedX,
        char decSep,
        out double x)
    {
        // A fixed value wins over the column even when a column is assigned.
        if (fixedX != null)
        {
            x = fixedX.Value;
            return true;
        }
        // An index past the end of a short row counts as a failed parse, not an exception.
        if (geom.XColumnIndex is { } xi && xi < row.Count)
        {
            return CoordinateParse.TryParseDouble(row[xi], decSep, out x);
        }
        x = 0;
        return false;
    }

    private static bool TryResolveY(
        IReadOnlyList<string> row,
        GeometryConfig geom,
        double? fixedY,
        char decSep,
        out double y)
    {
        if (fixedY != null)
        {
            y = fixedY.Value;
            return true;
        }
        if (geom.YColumnIndex is { } yi && yi < row.Count)
        {
            return CoordinateParse.TryParseDouble(row[yi], decSep, out y);
        }
        y = 0;
        return false;
    }

    public bool OverwriteExistingTables
    {
        get => _overwriteExistingTables;
        set => SetProperty(ref _overwriteExistingTables, value, () => OverwriteExistingTables);
    }

    private static Task<bool> TableExistsAsync(string gdbPath, string name) =>
        QueuedTask.Run(() =>
        {
            try
            {
                using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
                using var definition = gdb.GetDefinition<TableDefinition>(name);
                return definition != null;
            }
            catch
            {
                return false;
            }
        });

    private static async Task DropTableAsync(string gdbPath, string name)
    {
        // Pro's Delete GP tool drops feature classes and tables uniformly
        // and takes a dataset path directly.
        string target = gdbPath + "\\" + name;
        IGPResult result = await Geoprocessing.ExecuteToolAsync(
            "management.Delete",
            new[] { target });
        if (result.IsFailed)
        {
            throw new InvalidOperationException(
                $"Delete failed for {target}: {string.Join("; ", result.ErrorMessages.Select(m => m.Text))}");
        }
    }

    /// <summary>
    /// Centralised "what to do when a destination table name is already
    /// taken" decision. <see cref="CollisionResolution.None"/> means free —
    /// caller proceeds with the bare sanitised name. <see cref="CollisionResolution.Overwrite"/>
    /// means we've already dropped the existing table and the caller can
    /// proceed with the bare sanitised name. <see cref="CollisionResolution.Skip"/>
    /// means the existing table is preserved and the caller should not
    /// write this table (with the user's tickbox off, we never overwrite
    /// silently).
    /// </summary>
    private async Task<CollisionResolution> ResolveTableCollisionAsync(string gdbPath, string name)
    {
        // Any failure to open the table definition counts as "does not exist", so an unreadable or
        // missing name falls through to None.
        if (!await TableExistsAsync(gdbPath, name))
        {
            return CollisionResolution.None;
        }
        if (!OverwriteExistingTables)
        {
            return CollisionResolution.Skip;
        }
        // The existing table is dropped before returning Overwrite. The caller's write is then the
        // only thing under that name.
        await DropTableAsync(gdbPath, name);
        return CollisionResolution.Overwrite;
    }

    /// <summary>
    /// Path of the wells feature class on the Import tab. Null disables the
    /// LAS well registration entirely (LAS data still imports).
    /// </summary>
    public string WellsFcPath
    {
        get => _wellsFcPath;
        set
        {
            if (SetProperty(ref _wellsFcPath, value, () => WellsFcPath))
            {
                RefreshLiveImportState();
            }
        }
    }

    /// <summary>
    /// Output geometry kind radio (Points / MultiPoint / Polyline / Polygon).
    /// Drives whether the "Group rows by" combobox is enabled and whether
    /// the import groups rows.
    /// </summary>
    public OutputGeometryKind OutputGeometryKind
    {
        get => _outputGeometryKind;
        set
        {
            if (SetProperty(ref _outputGeometryKind, value, () => OutputGeometryKind))
            {
                NotifyPropertyChanged(nameof(UsesGroupedGeometry));
                NotifyPropertyChanged(nameof(IsGroupByEnabled));
                RefreshLiveImportState();
            }
        }
    }

    /// <summary>
    /// True when the user has picked MultiPoint/Polyline/Polygon. Independent
    /// of per-file selection since the radio is global.
    /// </summary>
    public bool UsesGroupedGeometry => OutputGeometryKind != OutputGeometryKind.Points;

    /// <summary>
    /// True when the Group rows by ComboBox should be enabled - grouped
    /// geometry radio is on AND the currently-selected file supports it.
    /// </summary>
    public bool IsGroupByEnabled => UsesGroupedGeometry && SelectedFileSupportsGroupedGeometry;

    /// <summary>
    /// When true, every anomalous row in every file being imported is skipped,
    /// without requiring a per-row entry in the Findings table. Per-import,
    /// off by default.
    /// </summary>
    public bool SkipRowsWithAnomalies
    {
        get => _skipRowsWithAnomalies;
        set
        {
            if (SetProperty(ref _skipRowsWithAnomalies, value, () => SkipRowsWithAnomalies))
            {
                RefreshLiveImportState();
            }
        }
    }

    /// <summary>
    /// Sanitised column name the grouped-geometry import should split on.
    /// Ignored when <see cref="OutputGeometryKind"/> is Point.
    /// </summary>
    public string GeometryGroupByField
    {
        get => _geometryGroupByField;
        set
        {
            if (SetProperty(ref _geometryGroupByField, value, () => GeometryGroupByField))
            {
                RefreshLiveImportState();
            }
        }
    }

    /// <summary>
    /// Constant X value applied to every emitted point of a non-LAS file.
    /// No default — the user must type the value.
    /// </summary>
    public string FixedXText
    {
        get => _fixedXText;
        set
        {
            if (SetProperty(ref _fixedXText, value, () => FixedXText))
            {
                RefreshLiveImportState();
            }
        }
    }

    /// <summary>
    /// Constant Y value applied to every emitted point. See <see cref="FixedXText"/>.
    /// </summary>
    public string FixedYText
    {
        get => _fixedYText;
        set
        {
            if (SetProperty(ref _fixedYText, value, () => FixedYText))
            {
                RefreshLiveImportState();
            }
        }
    }

    /// <summary>
    /// Inspects the GDB's schema and returns every point feature class that
    /// has WellId and WellName text columns.
    /// </summary>
    private static Task<IReadOnlyList<string>> ListWellsFcCandidatesAsync(string gdbPath) =>
        QueuedTask.Run<IReadOnlyList<string>>(() =>
        {
            var result = new List<string>();
            using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
            foreach (FeatureClassDefinition def in gdb.GetDefinitions<FeatureClassDefinition>())
            {
                // Each definition is disposed inside the loop, including the non-point ones that
                // are skipped.
                using (def)
                {
                    if (def.GetShapeType() != GeometryType.Point)
                    {
                        continue;
                    }
                    IReadOnlyList<ArcGIS.Core.Data.Field> fields = def.GetFields();
                    // Both column matches ignore case and require a text field; a WellId of any
                    // other type does not qualify the class.
                    bool hasId = fields.Any(f => string.Equals(f.Name, "WellId", StringComparison.OrdinalIgnoreCase) && f.FieldType == FieldType.String);
                    bool hasName = fields.Any(f => string.Equals(f.Name, "WellName", StringComparison.OrdinalIgnoreCase) && f.FieldType == FieldType.String);
                    if (hasId && hasName)
                    {
                        result.Add(gdbPath + "\\" + def.GetName());
                    }
                }
            }
            return result;
        });

    private async Task RefreshWellsFcCandidatesAsync()
    {
        // Cleared before the await, so the old GDB's classes never show against a new GDB. A
        // failed probe leaves the list empty.
        WellsFcCandidates.Clear();
        if (TargetGdbPath == null)
        {
            return;
        }
        try
        {
            IReadOnlyList<string> candidates = await ListWellsFcCandidatesAsync(TargetGdbPath);
            foreach (string candidate in candidates)
            {
                WellsFcCandidates.Add(candidate);
            }
        }
        catch
        {
            // Schema probing is best-effort; on error the dropdown stays
            // empty and the user can browse manually.
        }
    }

    /// <summary>
    /// Push-on-edit recompute for the Import-tab properties that gate Import
    /// (CanImport, AllImportFilesChecked, ImportHint, PostScanPreview).
    /// Called every time a setter in that group changes.
    /// </summary>
    private void RefreshLiveImportState()
    {
        // Force WPF's command manager to re-evaluate every RelayCommand's
        // CanExecute right now instead of waiting for the next input event.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        NotifyPropertyChanged(nameof(AllImportFilesChecked));
        NotifyPropertyChanged(nameof(ImportHint));
        NotifyPropertyChanged(nameof(PostScanPreview));
    }

    /// <summary>
    /// Read-only summary of what the import will produce for the selected
    /// file, shown on the Import tab. Recomputed on every field, file-tick,
    /// and anomaly-action change.
    /// </summary>
    public string PostScanPreview
    {
        get
        {
            var file = SelectedFile;
            if (file == null)
            {
                return "Add and scan a file to preview the import.";
            }
            if (file.ScanResult == null)
            {
                return "Scan this file to preview the import.";
            }

            string settingsIssue = ComputeSettingsIssue(file);

            // The preview reads the per-file fixed X/Y/Z texts, each only when its manual option
            // is selected.
            double? fixedX = file.IsManualXSelected ? TryParseFixedCoordinate(file.FixedXText) : null;
            double? fixedY = file.IsManualYSelected ? TryParseFixedCoordinate(file.FixedYText) : null;
            double? fixedZ = file.IsManualZSelected ? TryParseFixedCoordinate(file.FixedZText) : null;

            // SkipRowsWithAnomalies acts as a synthetic all-anomalies rule —
            // fold it in here so the preview's SkipRow tally reflects what
            // the importer will see.
            var rules = file.UseForAllRules.ToList();
            if (SkipRowsWithAnomalies)
            {
                rules.Add(new UseForAllRule(
                    UseForAllScope.AllRemaining,
                    ColumnIndex: null,
                    RawValue: null,
                    Action: AnomalyAction.SkipRow));
            }

            var inputs = new ImportPredictionInputs(
                Geometry: BuildGeometryConfig(file),
                FixedX: fixedX,
                FixedY: fixedY,
                FixedZ: fixedZ,
                Rules: rules,
                CellOverrides: file.CellOverrides,
                InsertedValues: file.InsertedValues,
                SettingsIssue: settingsIssue);

            ImportPrediction prediction = ImportPredictor.Predict(file.ScanResult, inputs);
            return FormatPreview(prediction);
        }
    }

    /// <summary>
    /// Hook for settings problems detected before the prediction runs.
    /// Currently reports none.
    /// </summary>
    private static string ComputeSettingsIssue(CsvImportFileItem _)
    {
        return null;
    }

    private static string FormatPreview(ImportPrediction p)
    {
        // Settings problems take priority over row counts; a null issue text falls back to a
        // generic message.
        if (!p.SettingsValid)
        {
            return p.SettingsIssue ?? "Settings incomplete.";
        }

        // Example: 100 rows to import, 3 with bad geometry and 2 SkipRow gives "If you click
        // Import now: 100 will import, 5 will skip (3 unparseable X/Y/Z, 2 SkipRow chosen)."
        int skippedTotal = p.RowsSkippedBadGeometry + p.RowsSkippedByAction;
        if (skippedTotal == 0)
        {
            return p.RowsToImport == 1
                ? $"If you click Import now: 1 row will import."
                : $"If you click Import now: {p.RowsToImport} rows will import.";
        }

        // Itemise the skip reasons that are actually non-zero, then join with
        // commas.
        var parts = new List<string>();
        if (p.RowsSkippedBadGeometry > 0)
        {
            parts.Add($"{p.RowsSkippedBadGeometry} unparseable X/Y/Z");
        }
        if (p.RowsSkippedByAction > 0)
        {
            parts.Add($"{p.RowsSkippedByAction} SkipRow chosen");
        }

        return p.RowsToImport == 0
            ? $"If you click Import now: 0 will import, {skippedTotal} will skip ({string.Join(", ", parts)})."
            : $"If you click Import now: {p.RowsToImport} will import, {skippedTotal} will skip ({string.Join(", ", parts)}).";
    }

    /// <summary>
    /// Example: "2019 Well-A" becomes "2019_Well_A" and then "_2019_Well_A", because a leading
    /// digit gets an underscore. Every non-letter, non-digit character becomes '_'. An all-blank
    /// name becomes "import". Unicode letters pass through.
    /// </summary>
    private static string SanitizeFcName(string raw)
    {
        var sb = new StringBuilder();
        string t = raw.Trim();
        for (int i = 0; i < t.Length; i++)
        {
            char ch = t[i];
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
        }
        if (sb.Length == 0)
        {
            sb.Append("import");
        }
        if (char.IsDigit(sb[0]))
        {
            sb.Insert(0, '_');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Opens an OpenItemDialog filtered to file geodatabases and stores the
    /// selected path.
    /// </summary>
    public ICommand PickTargetGdbCommand => new RelayCommand(PickTargetGdb, true);

    private void PickTargetGdb()
    {
        var dialog = new OpenItemDialog
        {
            Title = "Pick target file geodatabase (.gdb)",
            MultiSelect = false,
            BrowseFilter = new BrowseProjectFilter("esri_browseDialogFilters_geodatabases_file")
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        Item item = dialog.Items?.FirstOrDefault();
        if (item != null)
        {
            TargetGdbPath = item.Path;
        }
    }

    /// <summary>
    /// Opens an OpenItemDialog filtered to point feature classes. On pick,
    /// appends the path to the candidate list (if it isn't there yet) and
    /// selects it as the current wells feature class.
    /// </summary>
    public ICommand PickWellsFcCommand => new RelayCommand(PickWellsFc, true);

    private void PickWellsFc()
    {
        var dialog = new OpenItemDialog
        {
            Title = "Pick wells feature class",
            MultiSelect = false,
            BrowseFilter = new BrowseProjectFilter("esri_browseDialogFilters_featureClasses_point")
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        Item item = dialog.Items?.FirstOrDefault();
        string path = item?.Path;
        if (path == null)
        {
            return;
        }
        if (!WellsFcCandidates.Contains(path))
        {
            WellsFcCandidates.Add(path);
        }
        WellsFcPath = path;
    }

    /// <summary>
    /// One-shot post-scan resolution of every settings value that has an
    /// automatic default. Each LAS branch only fires when the user hasn't
    /// put a value there yet, so re-scans preserve manual picks.
    /// </summary>
    private void ApplyAutoResolvedSettings(CsvImportFileItem file)
    {
        var scan = file.ScanResult;
        if (scan == null)
        {
            return;
        }

        // Vertical-unit auto-pick: only applied where the user hasn't picked
        // a domain / unit yet.
        bool hasColumnZ = file.Columns.Any(c => c.Role == ColumnRole.Z);
        var (autoDomain, autoZUnit) = VerticalUnitResolver.Resolve(scan.MetadataBlock, hasColumnZ);
        // Unknown is the only value treated as "not picked"; any other domain or unit survives a
        // re-scan.
        if (file.VerticalDomain == UnitDimension.Unknown)
        {
            file.VerticalDomain = autoDomain;
        }
        if (file.VerticalUnit == ZUnit.Unknown)
        {
            file.VerticalUnit = autoZUnit;
        }

        var zCol = file.Columns.FirstOrDefault(c => c.Role == ColumnRole.Z);
        if (zCol != null)
        {
            IEnumerable<double> zValues = scan.DataRows
                .Where(r => zCol.Index < r.Count)
                .Select(r => r[zCol.Index])
                .Where(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture));
            // Unlike the other settings in this method, FlipZSign is reassigned on every scan of a
            // file with a Z column.
            file.FlipZSign = SignConventionDetector.NeedsFlip(zValues);
        }

        // LAS-specific mnemonic picks.
        if (file.IsLas)
        {
            IReadOnlyDictionary<string, string> block = scan.MetadataBlock;

            // ??= keeps a mnemonic the user already picked. Only null slots are filled from the
            // scan.
            file.WellIdMnemonic ??= WellIdMnemonic.Resolve(block, WellIdMnemonic.DefaultCandidates)?.Item1;
            // Defaults to the WELL entry when the block has one, otherwise to the "<Filename>"
            // choice.
            file.WellNameMnemonic ??= block.ContainsKey("WELL") ? "WELL" : "<Filename>";

            file.XMnemonic ??= LasLocationMnemonics.Resolve(block, LasLocationMnemonics.DefaultXCandidates)?.Item1;
            file.YMnemonic ??= LasLocationMnemonics.Resolve(block, LasLocationMnemonics.DefaultYCandidates)?.Item1;

            if (file.ElevationMnemonic == null)
            {
                file.ElevationMnemonic = ElevationResolver.AutoDefault(block);
                // The two bracketed choices are not mnemonics, so no elevation reference is
                // classified for them.
                if (file.ElevationMnemonic is not ("<Use measured depth>" or "<Manual>"))
                {
                    file.ElevationReference = LasElevationClassifier.Classify(file.ElevationMnemonic);
                }
            }
        }
    }


    /// <summary>
    /// Commands the file list and its context menu bind to.
    /// </summary>
    public ICommand AddFilesCommand => new RelayCommand(AddFiles, true);
    /// <summary>
    /// These commands build a new RelayCommand on every read; their CanExecute lambdas read live
    /// state, so requery picks up changes.
    /// </summary>
    public ICommand RemoveSelectedCommand => new RelayCommand(RemoveSelected, () => SelectedFile != null);
    public ICommand ClearAllCommand => new RelayCommand(ClearAll, () => Files.Count > 0);
    public ICommand ScanSelectedCommand => new RelayCommand(async () => await ScanFiles(new[] { SelectedFile }), () => SelectedFile != null);
    /// <summary>
    /// Scan All takes only files never scanned or whose last scan failed; scanned files are
    /// re-scanned one at a time through Scan Selected.
    /// </summary>
    public ICommand ScanAllCommand => new RelayCommand(
        async () => await ScanFiles(Files.Where(f => f.State == CsvFileState.Added || f.State == CsvFileState.ScanFailed).ToList()),
        () => Files.Any(f => f.State == CsvFileState.Added || f.State == CsvFileState.ScanFailed));

    /// <summary>
    /// States that permit running Import: a freshly scanned file, or one
    /// that was already imported, failed to import, or was skipped because
    /// its table already existed (so it can be retried).
    /// </summary>
    private static bool IsImportableState(CsvFileState state) =>
        state == CsvFileState.Scanned
        || state == CsvFileState.Imported
        || state == CsvFileState.ImportFailed
        || state == CsvFileState.SkippedCollision;

    /// <summary>
    /// True when at least one importable file is ticked for import and every
    /// setting the ticked files need is in place.
    /// </summary>
    public bool CanImport
    {
        // The checks run from cheapest to most specific. ImportHint tests the same gates so that
        // the message names the first one still failing.
        get
        {
            if (TargetGdbPath == null)
            {
                return false;
            }
            // Imported, ImportFailed and SkippedCollision also count, so earlier batches can be
            // re-run without a fresh scan.
            bool anyScannedTicked = Files.Any(f => f.IsCheckedForImport && IsImportableState(f.State));
            if (!anyScannedTicked)
            {
                return false;
            }
            // Files without X/Y/Z import as plain tables. Spatial ones need
            // a spatial reference to build geometry.
            bool anySpatialTicked = Files.Any(f => f.IsCheckedForImport && HasAssignedGeometry(f));
            if (anySpatialTicked && TargetSpatialReference == null)
            {
                return false;
            }
            // Block import when a ticked file is Z-only and no constant X/Y
            // has been entered on the Import tab.
            bool anyGenericZOnlyTicked = Files.Any(f => f.IsCheckedForImport && IsGenericZOnlyWithoutFixedCoordinates(f));
            if (anyGenericZOnlyTicked)
            {
                return false;
            }
            // LAS files need both X and Y resolved from their well info.
            bool anyLasMissingXYTicked = Files.Any(f => f.IsCheckedForImport && IsLasWithoutResolvedXY(f));
            if (anyLasMissingXYTicked)
            {
                return false;
            }
            // When a wells feature class is set, every ticked LAS file must
            // resolve a non-empty well ID.
            if (Files.Any(f => f.IsCheckedForImport && IsLasWithoutResolvedWellId(f)))
            {
                return false;
            }
            if (UsesGroupedGeometry)
            {
                bool anyGroupedTicked = Files.Any(f => f.IsCheckedForImport && GroupedGeometryAppliesTo(f));
                // Grouping is only checked when a ticked file is non-LAS with X/Y/Z. A batch of
                // only LAS files imports as points whatever the radio says.
                if (anyGroupedTicked && string.IsNullOrWhiteSpace(GeometryGroupByField))
                {
                    return false;
                }
                if (anyGroupedTicked && Files.Any(f =>
                    f.IsCheckedForImport && GroupedGeometryAppliesTo(f) && ResolveGroupByColumnIndex(f) == null))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Tri-state binding for the header checkbox above the per-file Import
    /// column. Read derives from current per-file state (true if every file
    /// is ticked, false if none is, null if mixed). Write applies the
    /// requested state to every file.
    /// </summary>
    public bool? AllImportFilesChecked
    {
        // Example: three files with two ticked read as null, the indeterminate header state. An
        // empty list reads as unchecked.
        get
        {
            if (Files.Count == 0)
            {
                return false;
            }
            bool anyTicked = false;
            bool anyUnticked = false;
            foreach (CsvImportFileItem f in Files)
            {
                if (f.IsCheckedForImport) anyTicked = true; else anyUnticked = true;
            }
            if (anyTicked && !anyUnticked)
            {
                return true;
            }
            if (!anyTicked)
            {
                return false;
            }
            return null;
        }
        set
        {
            // Writes of null come from the header CheckBox cycling through its indeterminate
            // state. Ignoring them keeps the per-file ticks as they are.
            if (!value.HasValue || Files.Count == 0)
            {
                // Indeterminate writes are ignored so the binding can't
                // overwrite the per-row ticks.
                return;
            }
            // While this flag is set, OnFileItemPropertyChanged returns early. A batch of N files
            // then triggers one refresh at the end instead of N.
            _bulkSettingAllChecked = true;
            try
            {
                foreach (CsvImportFileItem f in Files)
                {
                    f.IsCheckedForImport = value.Value;
                }
            }
            finally
            {
                _bulkSettingAllChecked = false;
            }
            RefreshLiveImportState();
        }
    }

    /// <summary>
    /// Hint shown on the Import tab, calling out the specific gate the user
    /// still needs to clear before Import is enabled.
    /// </summary>
    public string ImportHint
    {
        // Returns an empty string once every gate passes, which is the state in which CanImport is
        // true.
        get
        {
            if (Files.Count == 0)
            {
                return "Add files to enable Import.";
            }
            // A file left in Importing takes priority over every other hint.
            if (Files.Any(f => f.State == CsvFileState.Importing))
            {
                return "Import in progress...";
            }
            if (!Files.Any(f => IsImportableState(f.State)))
            {
                // Mirrors CanImport — only files in an importable state
                // unlock the button.
                return "Scan the files (Scan All) before Import.";
            }
            if (!Files.Any(f => f.IsCheckedForImport && IsImportableState(f.State)))
            {
                return "Tick the Import column for the files to import.";
            }
            if (TargetGdbPath == null)
            {
                return "Pick an output geodatabase to enable Import.";
            }
            if (Files.Any(f => f.IsCheckedForImport && HasAssignedGeometry(f))
                && TargetSpatialReference == null)
            {
                return "Pick a Spatial Reference (toolbar above) to enable Import.";
            }
            if (Files.Any(f => f.IsCheckedForImport && IsGenericZOnlyWithoutFixedCoordinates(f)))
            {
                return "Enter constant X and Y values before importing Z-only LAS files.";
            }
            if (Files.Any(f => f.IsCheckedForImport && IsLasWithoutResolvedXY(f)))
            {
                return "Set X and Y for every LAS file on the Well Info tab (pick a mnemonic or use Manual).";
            }
            if (Files.Any(f => f.IsCheckedForImport && IsLasWithoutResolvedWellId(f)))
            {
                return "Pick a Well-ID mnemonic on the Well Info tab for every LAS file. Required when a Wells feature class is set.";
            }
            bool anyGrouped = Files.Any(f => f.IsCheckedForImport && GroupedGeometryAppliesTo(f));
            if (UsesGroupedGeometry && anyGrouped && string.IsNullOrWhiteSpace(GeometryGroupByField))
            {
                return "Pick a grouping column for multipoint, polyline, or polygon import.";
            }
            if (UsesGroupedGeometry
                && Files.Any(f => f.IsCheckedForImport && GroupedGeometryAppliesTo(f) && ResolveGroupByColumnIndex(f) == null))
            {
                return "The selected grouping column must exist in every checked file.";
            }
            return "";
        }
    }

    public ICommand ImportCommand => new RelayCommand(async () => await ImportAll(), () => CanImport);

    private async Task ImportAll()
    {
        if (IsImportInFlight)
        {
            return;
        }
        string gdb = TargetGdbPath;
        if (gdb == null)
        {
            return;
        }

        // Resolved per import, and the same service instance is passed to both the target and the
        // metadata step.
        var metadataService = GroundModelModule.Container.Resolve<Cyvelio.Metadata.IMetadataService>();
        var target = new ArcGisFeatureClassTarget(metadataService);
        var sectionsWriter = new LasSectionsTableWriter();
        // Used only for the start-of-import log line.
        int fileCount = Files.Count(f => f.IsCheckedForImport && IsImportableState(f.State));

        _logger.LogInformation(
            "LAS Import starting: {0} file(s) into {1}",
            fileCount,
            gdb);
        IsImportInFlight = true;
        CurrentImportStatus = "Preparing import…";

        try
        {
            await ImportAllCore(
                gdb,
                target,
                sectionsWriter,
                metadataService);
            _logger.LogInformation("LAS Import finished.");
        }
        finally
        {
            // Runs even when ImportAllCore returns early at a prompt or a blocker, so the spinner
            // never stays on.
            IsImportInFlight = false;
            CurrentImportStatus = string.Empty;
        }
    }

    private async Task ImportAllCore(
        string gdb,
        ArcGisFeatureClassTarget target,
        LasSectionsTableWriter sectionsWriter,
        Cyvelio.Metadata.IMetadataService metadataService)
    {
        int filesImported = 0, totalDataRows = 0, totalMetaRows = 0, totalSkipped = 0, dataFcSkipped = 0;
        int wellsHeaderInserted = 0, wellsHeaderReused = 0, logsLinked = 0, logsAlreadyLinked = 0, lasFilesWithoutWellsFc = 0;
        var failures = new StringBuilder();
        // Captured across all files during the batch; surfaced in the
        // final completion MessageBox as a per-reason count + sample lines.
        var skippedLinesByFile = new List<(string FileName, SkippedLineRecord Record)>();

        var importTargets = Files.Where(x => x.IsCheckedForImport && IsImportableState(x.State)).ToList();

        // Files with no X/Y/Z column assigned are written as non-spatial
        // tables. Ask once before going ahead.
        if (importTargets.Any(f => !HasAssignedGeometry(f)))
        {
            if (MessageBox.Show(
                "One or more selected files have no coordinate columns assigned. They will be imported as non-spatial tables instead of feature classes. Continue?",
                "LAS Import",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Configuration blockers: report them all in one message before the
        // batch starts, instead of failing file by file.
        var blockerMessage = new StringBuilder();
        var filesMissingZOnlyConstants = importTargets
            .Where(IsGenericZOnlyWithoutFixedCoordinates)
            .Select(f => f.Name)
            .ToList();
        if (filesMissingZOnlyConstants.Count > 0)
        {
            blockerMessage.AppendLine("• Z-only LAS files need constant X and Y values in the Import tab:");
            foreach (var name in filesMissingZOnlyConstants)
            {
                blockerMessage.AppendLine($"    – {name}");
            }
            blockerMessage.AppendLine();
        }

        var filesWithUnresolvedWellId = importTargets
            .Where(IsLasWithoutResolvedWellId)
            .Select(f => f.Name)
            .ToList();
        if (filesWithUnresolvedWellId.Count > 0)
        {
            blockerMessage.AppendLine("• Well-ID is not resolved (pick a mnemonic on the Well Info tab — required when a Wells feature class is set):");
            foreach (var name in filesWithUnresolvedWellId)
            {
                blockerMessage.AppendLine($"    – {name}");
            }
            blockerMessage.AppendLine();
        }

        var filesMissingXyLoc = importTargets
            .Where(IsLasWithoutResolvedXY)
            .Select(f => f.Name)
            .ToList();
        if (filesMissingXyLoc.Count > 0)
        {
            blockerMessage.AppendLine("• X and/or Y not set (pick a mnemonic on the Well Info tab or set Manual values):");
            foreach (var name in filesMissingXyLoc)
            {
                blockerMessage.AppendLine($"    – {name}");
            }
            blockerMessage.AppendLine();
        }

        if (UsesGroupedGeometry)
        {
            if (importTargets.Any(GroupedGeometryAppliesTo))
            {
                if (string.IsNullOrWhiteSpace(GeometryGroupByField))
                {
                    blockerMessage.AppendLine("• Multipoint / polyline / polygon import requires a grouping column to be picked.");
                    blockerMessage.AppendLine();
                }
                else
                {
                    var filesMissingGroupField = importTargets
                        .Where(f => GroupedGeometryAppliesTo(f) && ResolveGroupByColumnIndex(f) == null)
                        .Select(f => f.Name)
                        .ToList();
                    if (filesMissingGroupField.Count > 0)
                    {
                        blockerMessage.AppendLine("• The selected grouping column is missing in:");
                        foreach (var name in filesMissingGroupField)
                        {
                            blockerMessage.AppendLine($"    – {name}");
                        }
                        blockerMessage.AppendLine();
                    }
                }
            }
        }

        if (blockerMessage.Length > 0)
        {
            string blockerText = "Cannot import — fix the issues below first:\n\n" + blockerMessage.ToString().TrimEnd();
            _logger.LogWarning(
                "LAS Import blocked: {0}",
                Environment.NewLine + blockerText);
            MessageBox.Show(
                blockerText,
                "LAS Import",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        foreach (CsvImportFileItem f in importTargets)
        {
            // The table name comes from the file name alone. Two ticked files with the same stem
            // in different folders map to the same name, and the second one meets the first one's
            // table in the collision check.
            string intendedName = SanitizeFcName(Path.GetFileNameWithoutExtension(f.Path));
            // Kept per file: a file with X/Y/Z fails without an SR, while non-spatial files in the
            // same batch still import as tables.
            if (HasAssignedGeometry(f) && TargetSpatialReference == null)
            {
                f.State = CsvFileState.ImportFailed;
                failures.AppendLine($"{f.Name}: no Spatial Reference set (use the Browse… button next to Spatial Reference in the toolbar)");
                continue;
            }

            // An existing table is either dropped (Overwrite ticked) or the
            // file is skipped.
            CollisionResolution collision;
            try
            {
                collision = await ResolveTableCollisionAsync(gdb, intendedName);
            }
            catch (Exception ex)
            {
                f.State = CsvFileState.ImportFailed;
                failures.AppendLine($"{f.Name}: {ex.Message}");
                continue;
            }
            if (collision == CollisionResolution.Skip)
            {
                f.State = CsvFileState.SkippedCollision;
                dataFcSkipped++;
                continue;
            }

            f.State = CsvFileState.Importing;

            string createdDataFcName = null;
            string createdSectionsName = null;

            try
            {
                double? metaX = null, metaY = null;
                double elevationOffset = 0;
                string wellId = null;
                string wellNameResolved = null;
                bool registeredWithWellsFc = false;

                if (f.IsLas)
                {
                    var scan = f.ScanResult;
                    if (scan != null)
                    {
                        metaX = CoordinateResolver.Resolve(f.XMnemonic, f.LasManualXText, scan.MetadataBlock);
                        metaY = CoordinateResolver.Resolve(f.YMnemonic, f.LasManualYText, scan.MetadataBlock);
                        if (f.WellIdMnemonic != null
                            && scan.MetadataBlock.TryGetValue(f.WellIdMnemonic, out string rawWellId))
                        {
                            // The well ID is trimmed, so a value of only spaces becomes empty and
                            // fails the IsNullOrEmpty test on registration below.
                            wellId = rawWellId.Trim();
                        }
                        if (f.ReferenceZToElevation && f.ElevationMnemonic != null)
                        {
                            elevationOffset = ElevationResolver.ResolveOffset(
                                f.ElevationMnemonic,
                                f.LasManualElevationText,
                                scan.LasMetadataEntries,
                                scan.NullMarker);
                        }
                        wellNameResolved = ResolveWellName(f);
                    }
                }

                // Register against the wells feature class when one is set
                // and the file has LAS X/Y plus a non-empty well ID. The
                // registrar may return the X/Y of an existing well header.
                if (f.IsLas && WellsFcPath != null && metaX.HasValue && metaY.HasValue && !string.IsNullOrEmpty(wellId))
                {
                    var registrar = new WellsRegistrar();
                    var reg = await registrar.RegisterAsync(
                        WellsFcPath,
                        wellId,
                        wellNameResolved ?? "",
                        metaX.Value,
                        metaY.Value,
                        elevationOffset,
                        intendedName,
                        Path.GetFileName(f.Path));
                    if (!reg.Success)
                    {
                        // Throwing here lands in the catch below with no table created yet. The
                        // file is marked ImportFailed and no data or sections table is written for
                        // it.
                        throw new InvalidOperationException($"wells registration failed: {reg.ErrorMessage}");
                    }
                    metaX = reg.ResolvedX;
                    metaY = reg.ResolvedY;
                    registeredWithWellsFc = true;
                    if (reg.HeaderAction == WellHeaderRowAction.InsertedNew)
                    {
                        wellsHeaderInserted++;
                    }
                    else
                    {
                        wellsHeaderReused++;
                    }
                    if (reg.LinkerAction == LinkerRowAction.AlreadyExisted)
                    {
                        logsAlreadyLinked++;
                    }
                    else
                    {
                        logsLinked++;
                    }
                }
                else if (f.IsLas && WellsFcPath == null)
                {
                    lasFilesWithoutWellsFc++;
                }

                // A copy again, so the file's rule list is not extended on every import.
                var writeRules = f.UseForAllRules.ToList();
                if (SkipRowsWithAnomalies)
                {
                    writeRules.Add(new UseForAllRule(
                        UseForAllScope.AllRemaining,
                        ColumnIndex: null,
                        RawValue: null,
                        Action: AnomalyAction.SkipRow));
                }

                var fieldMap = AnomalyActionResolver.Resolve(
                    f.Anomalies.Select(a => a.Anomaly).ToList(),
                    writeRules,
                    f.CellOverrides,
                    f.InsertedValues);

                GeometryConfig baseGeom = BuildGeometryConfig(f);
                // BuildGeometryConfig always returns ElevationOffset 0. The LAS offset is layered
                // on with a record copy so the import and the preview table apply the same value.
                GeometryConfig geom = baseGeom with { ElevationOffset = elevationOffset };

                ImportOptions imp = new ImportOptions(
                    TargetGdbPath: gdb,
                    TargetFeatureClassName: intendedName,
                    // The collision pre-check already dropped any existing
                    // table when Overwrite was ticked.
                    OnCollision: default(CollisionAction),
                    FixedX: f.IsLas ? metaX : TryParseFixedCoordinate(FixedXText),
                    FixedY: f.IsLas ? metaY : TryParseFixedCoordinate(FixedYText),
                    FixedZ: null,
                    WellId: f.IsLas ? wellId : null,
                    NullMarker: f.IsLas ? NormaliseNullMarker(f.LasNullText) : null);

                // Per-file status prefix only when the user is importing
                // more than one file at a time.
                string statusPrefix = importTargets.Count > 1 ? $"{f.Name}: " : "";
                var progress = new Progress<ImportProgress>(p => CurrentImportStatus = FormatImportStatus(p, statusPrefix));

                ImportResult dataResult = await target.WriteAsync(f.ScanResult, fieldMap, geom, imp, progress);

                if (!dataResult.Success)
                {
                    throw new InvalidOperationException(dataResult.ErrorMessage ?? "data write failed");
                }

                // createdDataFcName is set only after a successful data write. From here on, a
                // later failure, such as the sections write, makes the catch drop this table
                // again.
                createdDataFcName = Path.GetFileName(dataResult.FeatureClassPath);
                totalDataRows += dataResult.RowsInserted;
                totalSkipped += dataResult.RowsSkipped;
                foreach (SkippedLineRecord record in dataResult.SkippedLines)
                {
                    skippedLinesByFile.Add((f.Name, record));
                }

                if (f.IsLas)
                {
                    // Record the LAS settings used for this dataset in its
                    // metadata custom fields.
                    var datasetKey = Cyvelio.Metadata.DatasetKeys.FromOutputPath(dataResult.FeatureClassPath);
                    var metadata = metadataService.Get(datasetKey) as Cyvelio.Metadata.GenericFeatureClassMetadata
                        ?? new Cyvelio.Metadata.GenericFeatureClassMetadata();
                    // The existing custom fields are copied into a new dictionary before editing.
                    // Keys this import does not write therefore survive, and the stored metadata
                    // object is not changed until Set is called.
                    var customFields = metadata.CustomFields != null
                        ? new Dictionary<string, object>(metadata.CustomFields)
                        : new Dictionary<string, object>();
                    if (f.WellIdMnemonic != null)
                    {
                        customFields["LasWellIdMnemonic"] = f.WellIdMnemonic;
                    }
                    if (wellId != null)
                    {
                        customFields["LasWellId"] = wellId;
                    }
                    if (f.XMnemonic != null)
                    {
                        customFields["LasXMnemonic"] = f.XMnemonic;
                    }
                    if (f.YMnemonic != null)
                    {
                        customFields["LasYMnemonic"] = f.YMnemonic;
                    }
                    if (f.ElevationMnemonic != null)
                    {
                        customFields["LasElevationMnemonic"] = f.ElevationMnemonic;
                        customFields["LasElevationReference"] = f.ElevationReference.ToString();
                        customFields["LasReferencedZToSurface"] = f.ReferenceZToElevation;
                        // LasElevationValue is written only for a non-zero offset. A zero offset
                        // does not add the key.
                        if (elevationOffset != 0)
                        {
                            customFields["LasElevationValue"] = elevationOffset;
                        }
                    }
                    if (WellsFcPath != null && registeredWithWellsFc)
                    {
                        customFields["WellsFcPath"] = WellsFcPath;
                    }
                    metadata.CustomFields = customFields;
                    metadataService.Set(datasetKey, metadata);
                    // Metadata is saved once per imported LAS file, so a later file failing does
                    // not undo the metadata of files already imported.
                    metadataService.Save();
                }

                if (f.IsLas && f.ScanResult?.LasMetadataEntries is { Count: > 0 } entries)
                {
                    // The sections table is named after the data table that
                    // was actually created.
                    string sectionsName = createdDataFcName + "_sections";
                    // A sections table that exists while Overwrite is off is left alone and
                    // silently not written; the file still counts as Imported.
                    CollisionResolution sectionsResolution = await ResolveTableCollisionAsync(gdb, sectionsName);
                    if (sectionsResolution != CollisionResolution.Skip)
                    {
                        ImportResult sectionsResult = await sectionsWriter.WriteAsync(
                            entries,
                            gdb,
                            createdDataFcName);
                        if (!sectionsResult.Success)
                        {
                            throw new InvalidOperationException($"sections write failed: {sectionsResult.ErrorMessage}");
                        }
                        createdSectionsName = sectionsName;
                        totalMetaRows += sectionsResult.RowsInserted;
                    }
                }

                f.State = CsvFileState.Imported;
                // Imported files are unticked so they're off for the next
                // batch.
                f.IsCheckedForImport = false;
                filesImported++;
            }
            catch (Exception ex)
            {
                // Drop whatever tables we got as far as creating, sections
                // table first. A failing drop is swallowed so it doesn't
                // mask the original error message.
                try
                {
                    // Drop order is sections first, then data. Only tables this iteration created
                    // are named here, so a table skipped because of a collision is never dropped.
                    if (createdSectionsName != null)
                    {
                        await DropTableAsync(gdb, createdSectionsName);
                    }
                    if (createdDataFcName != null)
                    {
                        await DropTableAsync(gdb, createdDataFcName);
                    }
                }
                catch
                {
                }
                f.State = CsvFileState.ImportFailed;
                failures.AppendLine($"{f.Name}: {ex.Message}");
            }
        }

        CommandManager.InvalidateRequerySuggested();
        var sb = new StringBuilder();
        sb.Append($"Imported {filesImported} file(s). ");
        sb.AppendLine($"Data rows: {totalDataRows}; metadata rows: {totalMetaRows}; skipped: {totalSkipped}.");

        // Counts files skipped by the data-table collision check only; a skipped sections table is
        // not counted.
        if (dataFcSkipped > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"{dataFcSkipped} file(s) skipped — destination feature class already exists (tick \"Overwrite existing tables\" to replace).");
        }

        // Wells-FC registration summary (LAS-only). Counters stay zero when
        // WellsFcPath is not set.
        if (wellsHeaderInserted > 0 || wellsHeaderReused > 0 || logsLinked > 0 || logsAlreadyLinked > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Wells feature class:");
            if (wellsHeaderInserted > 0)
            {
                sb.AppendLine($"  • {wellsHeaderInserted} new well header(s) inserted");
            }
            if (wellsHeaderReused > 0)
            {
                sb.AppendLine($"  • {wellsHeaderReused} existing well header(s) reused");
            }
            if (logsLinked > 0)
            {
                sb.AppendLine($"  • {logsLinked} log(s) linked");
            }
            if (logsAlreadyLinked > 0)
            {
                sb.AppendLine($"  • {logsAlreadyLinked} log(s) already linked (skipped)");
            }
        }
        if (lasFilesWithoutWellsFc > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"{lasFilesWithoutWellsFc} LAS file(s) imported without a well feature class.");
        }

        if (failures.Length > 0)
        {
            sb.AppendLine();
            sb.Append("Failures:");
            sb.AppendLine();
            sb.Append(failures.ToString());
        }

        // Per-line skipped summary — counts by reason plus the first
        // PreviewRowCount lines as a sample.
        if (skippedLinesByFile.Count > 0)
        {
            // Groups are sorted by count, largest first. The sample below keeps batch order across
            // files and shows at most PreviewRowCount lines.
            var byReason = skippedLinesByFile
                .GroupBy(t => t.Record.Reason ?? "(no reason)")
                .OrderByDescending(g => g.Count())
                .ToList();

            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("Skipped rows by reason:");
            foreach (var group in byReason)
            {
                sb.AppendLine($"  {group.Count():N0}: {group.Key}");
            }

            sb.AppendLine();
            sb.AppendLine($"Sample (first {Math.Min(PreviewRowCount, skippedLinesByFile.Count)} of {skippedLinesByFile.Count}):");
            for (int i = 0; i < Math.Min(PreviewRowCount, skippedLinesByFile.Count); i++)
            {
                var (fileName, record) = skippedLinesByFile[i];
                sb.AppendLine($"  {fileName}, line {record.FileLine}: {record.Reason}");
            }
            if (skippedLinesByFile.Count > PreviewRowCount)
            {
                sb.AppendLine($"  … and {skippedLinesByFile.Count - PreviewRowCount:N0} more (not shown).");
            }
        }

        MessageBox.Show(sb.ToString(), "LAS Import");
    }

    private static bool HasAssignedGeometry(CsvImportFileItem f) =>
        f.Columns.Any(c => c.Role == ColumnRole.X || c.Role == ColumnRole.Y || c.Role == ColumnRole.Z);

    /// <summary>
    /// True when the grouped-geometry output applies to the file — a non-LAS
    /// file with at least one X/Y/Z column tagged.
    /// </summary>
    private static bool GroupedGeometryAppliesTo(CsvImportFileItem f) =>
        !f.IsLas && HasAssignedGeometry(f);

    /// <summary>
    /// True for a non-LAS file whose role tagging resolved to Z only while
    /// the constant X and Y values on the Import tab are missing or don't
    /// parse.
    /// </summary>
    private bool IsGenericZOnlyWithoutFixedCoordinates(CsvImportFileItem f)
    {
        // LAS files never fall under this check; their X/Y come from well info.
        if (f.IsLas)
        {
            return false;
        }
        int? col_x = f.Columns.FirstOrDefault(c => c.Role == ColumnRole.X)?.Index;
        int? col_y = f.Columns.FirstOrDefault(c => c.Role == ColumnRole.Y)?.Index;
        int? col_z = f.Columns.FirstOrDefault(c => c.Role == ColumnRole.Z)?.Index;
        GeometryKind kind = new ColumnRoleAssignment(col_x, col_y, col_z).Kind;
        if (kind != GeometryKind.ZOnly)
        {
            return false;
        }
        return TryParseFixedCoordinate(FixedXText) == null || TryParseFixedCoordinate(FixedYText) == null;
    }

    /// <summary>
    /// LAS-specific X/Y check: a LAS file with geometry can only be imported
    /// when both X and Y resolve from its well info (or manual values).
    /// </summary>
    private static bool IsLasWithoutResolvedXY(CsvImportFileItem f)
    {
        if (!f.IsLas)
        {
            return false;
        }
        // A LAS file with no X/Y/Z role, or without a scan, is not blocked here; other checks
        // decide about it.
        if (!HasAssignedGeometry(f))
        {
            return false;
        }
        if (f.ScanResult == null)
        {
            return false;
        }
        double? x = CoordinateResolver.Resolve(f.XMnemonic, f.LasManualXText, f.ScanResult.MetadataBlock);
        double? y = CoordinateResolver.Resolve(f.YMnemonic, f.LasManualYText, f.ScanResult.MetadataBlock);
        return x == null || y == null;
    }

    /// <summary>
    /// True when the well registration would fail on this file — i.e.
    /// <see cref="WellsFcPath"/> is set and the file's well ID mnemonic is
    /// missing, absent from the file, or has a blank value. False when the
    /// wells feature class is unset or the file isn't LAS.
    /// </summary>
    private bool IsLasWithoutResolvedWellId(CsvImportFileItem f)
    {
        if (!f.IsLas)
        {
            return false;
        }
        // With no wells class set, a missing well ID does not block import.
        if (WellsFcPath == null)
        {
            return false;
        }
        if (f.ScanResult == null)
        {
            return false;
        }
        if (string.IsNullOrEmpty(f.WellIdMnemonic))
        {
            return true;
        }
        if (!f.ScanResult.MetadataBlock.TryGetValue(f.WellIdMnemonic, out string raw))
        {
            return true;
        }
        // A value of only whitespace counts as unresolved, in line with the trim before
        // registration.
        return string.IsNullOrWhiteSpace(raw);
    }

    /// <summary>
    /// Matches the user's sanitised grouping column name against the file's
    /// columns and returns its index, or null when absent.
    /// </summary>
    private int? ResolveGroupByColumnIndex(CsvImportFileItem f) =>
        string.IsNullOrWhiteSpace(GeometryGroupByField)
            ? (int?)null
            : f.Columns.FirstOrDefault(
                c => string.Equals(c.SanitizedFieldName, GeometryGroupByField, StringComparison.OrdinalIgnoreCase))?.Index;

    /// <summary>
    /// The culture is invariant and thousands separators are not allowed. Example: "512345.6" gives
    /// 512345.6, while "512345,6", blank or null give null.
    /// </summary>
    private static double? TryParseFixedCoordinate(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v
            : (double?)null;

    /// <summary>
    /// Example: "  -9999 " gives "-9999". A blank or null marker gives null.
    /// </summary>
    private static string NormaliseNullMarker(string raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();

    /// <summary>
    /// Single source of the per-file <see cref="GeometryConfig"/>, shared by
    /// the import loop, the map preview and the live previews so they
    /// can't drift.
    /// </summary>
    private GeometryConfig BuildGeometryConfig(CsvImportFileItem f)
    {
        int? xCol = f.Columns.FirstOrDefault(c => c.Role == ColumnRole.X)?.Index;
        int? yCol = f.Columns.FirstOrDefault(c => c.Role == ColumnRole.Y)?.Index;
        int? zCol = f.Columns.FirstOrDefault(c => c.Role == ColumnRole.Z)?.Index;
        ColumnRoleAssignment assignment = new ColumnRoleAssignment(xCol, yCol, zCol);

        // The WKID is passed as invariant digits, e.g. 4326 becomes "4326", into the field as
        // named. 4326 is used whenever no SR is picked, which the previews and plain-table imports
        // can reach.
        int wkid = TargetSpatialReference?.Wkid ?? 4326;

        // Grouped output only applies to non-LAS files; LAS files always
        // import as points.
        OutputGeometryKind outputGeometryKind = f.IsLas
            ? OutputGeometryKind.Points
            : OutputGeometryKind;

        return new GeometryConfig(
            Kind: assignment.Kind,
            XColumnIndex: xCol,
            YColumnIndex: yCol,
            ZColumnIndex: zCol,
            FlipZSign: f.FlipZSign,
            SpatialReferenceWkid: wkid.ToString(CultureInfo.InvariantCulture),
            VerticalDomain: f.VerticalDomain,
            ZUnit: f.VerticalUnit,
            ElevationOffset: 0,
            OutputGeometryKind: outputGeometryKind,
            // The grouping column is only consulted for grouped output.
            GroupByColumnIndex: outputGeometryKind == OutputGeometryKind.Points
                ? null
                : ResolveGroupByColumnIndex(f));
    }

    /// <summary>
    /// Populates the Import-tab table with up to <see cref="PreviewRowCount"/>
    /// rows of X/Y/Z resolved from the selected file's scan. The collection
    /// is cleared in place so bound controls keep the same instance.
    /// </summary>
    private void RebuildPreviewRows()
    {
        PreviewRows.Clear();
        var file = SelectedFile;
        var scan = file?.ScanResult;
        if (scan == null)
        {
            return;
        }

        double? metaX = null;
        double? metaY = null;
        double elevationOffset = 0;
        if (file.IsLas)
        {
            metaX = CoordinateResolver.Resolve(file.XMnemonic, file.LasManualXText, scan.MetadataBlock);
            metaY = CoordinateResolver.Resolve(file.YMnemonic, file.LasManualYText, scan.MetadataBlock);
            if (file.ReferenceZToElevation && file.ElevationMnemonic != null)
            {
                // Same elevation offset as the import path.
                elevationOffset = ElevationResolver.ResolveOffset(
                    file.ElevationMnemonic,
                    file.LasManualElevationText,
                    scan.LasMetadataEntries,
                    scan.NullMarker);
            }
        }

        // Reusing CoordinateBuilder.TryBuild with the import's
        // GeometryConfig makes the preview show the X/Y/Z values the real
        // import will write.
        GeometryConfig geom = BuildGeometryConfig(file) with { ElevationOffset = elevationOffset };

        // For LAS files the resolved well location always becomes a fixed X/Y, with NaN standing
        // in for a location that does not resolve, so every preview row shares it. For other files
        // a manual value that is selected but does not parse becomes NaN rather than null, which
        // keeps it apart from "no manual value".
        double? fixedX = file.IsLas
            ? (metaX.GetValueOrDefault(double.NaN))
            : (file.IsManualXSelected ? (TryParseFixedCoordinate(file.FixedXText) ?? double.NaN) : null);
        double? fixedY = file.IsLas
            ? (metaY.GetValueOrDefault(double.NaN))
            : (file.IsManualYSelected ? (TryParseFixedCoordinate(file.FixedYText) ?? double.NaN) : null);
        // LAS files never get a fixed Z here; their Z comes from the data column plus the
        // elevation offset set on geom above.
        double? fixedZ = file.IsLas ? null : (file.IsManualZSelected ? (TryParseFixedCoordinate(file.FixedZText) ?? double.NaN) : null);
        var opts = new ImportOptions(
            TargetGdbPath: "",
            TargetFeatureClassName: "",
            OnCollision: CollisionAction.Overwrite,
            FixedX: fixedX,
            FixedY: fixedY,
            FixedZ: fixedZ,
            WellId: null,
            NullMarker: null);

        char decimalSep = scan.DecimalSeparator;
        int previewCount = Math.Min(PreviewRowCount, scan.DataRows.Count);
        for (int i = 0; i < previewCount; i++)
        {
            IReadOnlyList<string> row = scan.DataRows[i];
            int lineNumber = i < scan.DataRowLineNumbers.Count
                ? scan.DataRowLineNumbers[i]
                : i + 1;
            // A row shorter than any assigned X/Y/Z index is never handed to TryBuild. It is shown
            // as all NaN instead, so row[index] is never read out of range.
            bool indicesInRange = (geom.XColumnIndex == null || geom.XColumnIndex.Value < row.Count)
                && (geom.YColumnIndex == null || geom.YColumnIndex.Value < row.Count)
                && (geom.ZColumnIndex == null || geom.ZColumnIndex.Value < row.Count);

            double px = double.NaN, py = double.NaN, pz = double.NaN;
            if (indicesInRange)
            {
                // TryBuild reports which column index failed. The branches below keep only the
                // slots that come before that column in X, Y, Z order. Example: X parses and Y
                // fails, so the row shows X with Y and Z as NaN. An X failure, or a failure in a
                // column that is none of the three, leaves the whole row NaN.
                if (CoordinateBuilder.TryBuild(row, geom, opts, decimalSep, out double x, out double y, out double z, out int failedColumn, out _))
                {
                    // Every slot parsed cleanly. Show all three.
                    px = x; py = y; pz = z;
                }
                else if (failedColumn != geom.XColumnIndex)
                {
                    // Keep the values parsed before the failing column; an
                    // X failure leaves the whole row as Null.
                    if (failedColumn == geom.YColumnIndex)
                    {
                        px = x;
                    }
                    else if (failedColumn == geom.ZColumnIndex)
                    {
                        px = x;
                        py = y;
                    }
                }
            }

            PreviewRows.Add(new CoordinatePreviewRow(lineNumber, px, py, pz));
        }
    }

    private static string ResolveWellName(CsvImportFileItem f)
    {
        // An empty case-insensitive map stands in when there is no scan, so the resolver always
        // gets a block.
        var blockMap = f.ScanResult?.MetadataBlock
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return WellNameResolver.Resolve(
            f.WellNameMnemonic,
            blockMap,
            filePath: f.Path);
    }

    public ICommand ApplyToColumnCommand => new RelayCommand(p =>
    {
        if (p is AnomalyEditState st)
        {
            ApplyToColumn(st);
        }
    }, () => true);

    public ICommand ApplyToSameValueCommand => new RelayCommand(p =>
    {
        if (p is AnomalyEditState st)
        {
            ApplyToSameValue(st);
        }
    }, () => true);

    public ICommand ApplyToAllRemainingCommand => new RelayCommand(p =>
    {
        if (p is AnomalyEditState st)
        {
            ApplyToAllRemaining(st);
        }
    }, () => true);

    private void ApplyToColumn(AnomalyEditState src)
    {
        var file = SelectedFile;
        if (file == null) return;
        // Every call appends a rule, even if an identical one is already in the list.
        file.UseForAllRules.Add(new UseForAllRule(UseForAllScope.Column, src.ColumnIndex, null, src.Action));
        foreach (AnomalyEditState edit in file.Anomalies)
        {
            if (edit.ColumnIndex == src.ColumnIndex)
            {
                edit.Action = src.Action;
            }
        }
    }

    private void ApplyToSameValue(AnomalyEditState src)
    {
        var file = SelectedFile;
        if (file == null) return;
        file.UseForAllRules.Add(new UseForAllRule(UseForAllScope.SameValue, null, src.RawValue, src.Action));
        foreach (AnomalyEditState edit in file.Anomalies)
        {
            // Raw values are matched with ordinal string equality, so "1.0" and "1.00" are treated
            // as different values.
            if (edit.RawValue == src.RawValue)
            {
                edit.Action = src.Action;
            }
        }
    }

    private void ApplyToAllRemaining(AnomalyEditState src)
    {
        var file = SelectedFile;
        if (file == null) return;

        int count = file.Anomalies.Count;
        // Only batches above 50 anomalies ask for confirmation; smaller ones apply at once.
        if (count > 50)
        {
            var result = MessageBox.Show(
                $"Apply '{src.Action}' to all {count} anomalies? This cannot be undone in this session.",
                "Apply to all remaining anomalies",
                MessageBoxButton.YesNo);
            if (result != MessageBoxResult.Yes) return;
        }

        // The rule is recorded as well as applied to the current rows, so the importer and the
        // preview see it. Each click appends another rule.
        file.UseForAllRules.Add(new UseForAllRule(UseForAllScope.AllRemaining, null, null, src.Action));
        foreach (AnomalyEditState edit in file.Anomalies)
        {
            edit.Action = src.Action;
        }
    }

    /// <summary>
    /// Runs <see cref="Scanner.ScanLas"/> over every file in
    /// <paramref name="targets"/> on a background thread. Per-file state
    /// goes Scanning → Scanned on success, Added on cancel and ScanFailed on
    /// exception. Cancelling stops the batch at the next file boundary.
    /// Only one batch runs at a time.
    /// </summary>
    private async Task ScanFiles(IReadOnlyList<CsvImportFileItem> targets)
    {
        // A non-null _scanCts marks a batch in flight, so a second Scan click during a batch
        // returns without doing anything instead of starting a parallel batch.
        if (targets.Count == 0 || _scanCts != null)
        {
            return;
        }

        _scanCts = new CancellationTokenSource();
        CancellationToken ct = _scanCts.Token;

        // Progress<T> captures the UI synchronization context when created here, so the status
        // setter runs on the UI thread even though ScanLas reports from a worker.
        var progress = new Progress<ScanProgress>(p => CurrentScanStatus = FormatScanStatus(p));

        IsScanInFlight = true;
        CurrentScanStatus = string.Empty;
        try
        {
            foreach (CsvImportFileItem f in targets)
            {
                if (f == null) continue;
                if (ct.IsCancellationRequested) break;

                // Captured before the scan so the row-override seeding below
                // only runs on a file's first scan.
                bool scanningFresh = f.ScanResult == null;
                f.State = CsvFileState.Scanning;
                try
                {
                    byte[] bytes = await Task.Run(() => File.ReadAllBytes(f.Path), ct);
                    ScanOptions opts = BuildScanOptionsForFile(f);
                    ScanResult scan = await Task.Run(
                        () => Scanner.ScanLas(bytes, opts, progress: progress, cancellationToken: ct),
                        ct);
                    // Decoding has to follow the scan because it uses the encoding the scan
                    // detected. RawText then matches the bytes the scan parsed.
                    string text = await Task.Run(() => scan.Encoding.GetString(bytes), ct);

                    f.RawText = text;
                    f.ScanResult = scan;
                    f.PopulateColumnsFromScan();
                    f.PopulateAnomaliesFromScan();
                    ApplyAutoResolvedSettings(f);
                    // Row candidates and row overrides only apply to non-LAS
                    // files with a row classification.
                    if (!f.IsLas && scan.Classification != null)
                    {
                        f.RebuildRowCandidates(scan.PreambleRows, scan.Columns.Count);

                        // First-scan seed of the row overrides from the
                        // detected header position.
                        if (scanningFresh)
                        {
                            // HeaderRowIndex is zero-based and the override takes a 1-based
                            // position. Example: a header at index 2 seeds position 3.
                            int? headerPos = scan.Classification.HeaderRowIndex is { } h
                                ? (int?)(h + 1)
                                : null;
                            f.SeedRowOverridesFromAuto(headerPos);
                        }

                        // Refresh the overrides for the data-row band; a
                        // sampled scan extends the band to the total row count.
                        int bStart = scan.Classification.FirstDataRowIndex + 1;
                        int bEnd = scan.IsSampled
                            ? scan.TotalRows
                            : scan.Classification.LastDataRowIndex + 1;
                        if (bEnd >= bStart)
                        {
                            f.RefreshDataRowOverridesFromScan(bStart, bEnd);
                        }
                    }

                    f.State = CsvFileState.Scanned;

                    // Despite the variable name, this counts anomalies. The log is raised to a
                    // warning only when there is at least one.
                    int rowsTruncated = scan?.Anomalies?.Count ?? 0;
                    if (rowsTruncated > 0)
                    {
                        _logger.LogWarning(
                            "LAS scan: {File} — {Rows:N0} rows, {Anom:N0} anomalies",
                            f.Name, scan.TotalRows, rowsTruncated);
                    }
                    else
                    {
                        _logger.LogInformation(
                            "LAS scan: {File} — {Rows:N0} rows, 0 anomalies",
                            f.Name, scan.TotalRows);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Whole-batch cancel — restore the file to its pre-scan
                    // Added state rather than ScanFailed (nothing actually
                    // went wrong; the user just chose to stop).
                    f.State = CsvFileState.Added;
                    f.ScanErrorMessage = null;
                    _logger.LogInformation("LAS scan cancelled by user: {File}", f.Name);
                    // Only the file being scanned is reset to Added. Files later in the batch are
                    // not touched and keep their previous Added or ScanFailed state.
                    break;
                }
                catch (Exception ex)
                {
                    f.ScanErrorMessage = ex.Message;
                    f.State = CsvFileState.ScanFailed;
                    _logger.LogError("LAS scan failed: {File} — {Message}", f.Name, ex.Message);
                }
            }
        }
        finally
        {
            // Clearing _scanCts in finally re-opens ScanFiles for the next batch even when a scan
            // throws something other than a per-file error.
            _scanCts.Dispose();
            _scanCts = null;
            IsScanInFlight = false;
            CurrentScanStatus = string.Empty;
            // Files whose state flipped during the batch may now satisfy
            // CanImport; force a re-evaluation.
            RefreshLiveImportState();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Renders a ScanProgress tick into a single status string for the
    /// spinner row. Determinate phases get a "{phase} {N} / {total}"
    /// shape; others collapse to the bare label.
    /// </summary>
    private static string FormatScanStatus(ScanProgress p)
    {
        if (!p.IsDeterminate)
        {
            return p.Phase;
        }
        // Example: phase "Reading", 1234 of 5000 gives "Reading 1,234 / 5,000".
        return $"{p.Phase} {p.Current:N0} / {p.Total:N0}";
    }

    /// <summary>
    /// Renders one ImportProgress tick into a single status string for
    /// the in-pane spinner: "{stage} {cur} / {total}" when the total is
    /// known, "{stage} {cur}" when only the current row is, the bare stage
    /// otherwise. The <paramref name="prefix"/> carries the file name when
    /// more than one file is imported.
    /// </summary>
    private static string FormatImportStatus(ImportProgress p, string prefix)
    {
        if (p.TotalRows > 0)
        {
            // Example: stage "Writing", 1500 of 20000 gives "Writing 1,500 / 20,000" under an
            // English culture; the digit grouping follows the current culture.
            return $"{prefix}{p.Stage} {p.CurrentRow:N0} / {p.TotalRows:N0}";
        }
        if (p.CurrentRow > 0)
        {
            return $"{prefix}{p.Stage} {p.CurrentRow:N0}";
        }
        return prefix + p.Stage;
    }

    /// <summary>
    /// Builds the per-file <see cref="ScanOptions"/>: the default options
    /// with the file's path and the LAS preset switched on.
    /// </summary>
    private static ScanOptions BuildScanOptionsForFile(CsvImportFileItem f)
    {
        // Only the path and the LAS preset differ from the default options.
        return ScanOptions.Default with
        {
            FilePath = f.Path,
            LasPreset = true
        };
    }

    private void AddFiles()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Add LAS files",
            // Extension filter is a UX hint; AddFile rejects anything that
            // isn't a .las file.
            Filter = "LAS well-log files|*.las|All files|*.*",
            Multiselect = true
        };

        if (dlg.ShowDialog() != true) return;
        int filesCountBeforeAdd = Files.Count;
        foreach (string path in dlg.FileNames)
        {
            AddFile(path);
        }
        // Auto-scans only when exactly one new file was accepted.
        MaybeAutoScanSingleAdd(filesCountBeforeAdd);
    }

    /// <summary>
    /// Triggers a scan + tab focus when the just-completed Add Files
    /// picked up exactly one new file. Multi-file adds skip the
    /// auto-scan.
    /// </summary>
    internal void MaybeAutoScanSingleAdd(int filesCountBeforeAdd)
    {
        // Counts accepted files, not picked ones. Rejected extensions and duplicates do not count.
        // Example: with 3 files, picking one duplicate and one new file gives 4 = 3 + 1, so the
        // new file is auto-scanned.
        if (Files.Count != filesCountBeforeAdd + 1)
        {
            return;
        }
        // Reset the grouped-geometry settings to their defaults for the
        // new file; the user can still change them afterwards.
        OutputGeometryKind = OutputGeometryKind.Points;
        GeometryGroupByField = null;
        var file = Files[Files.Count - 1];
        SelectedFile = file;
        _ = AutoScanAndFocusAsync(file);
    }

    private async Task AutoScanAndFocusAsync(CsvImportFileItem file)
    {
        await ScanFiles(new[] { file });
        // Tabs only change after a clean scan; a failed or cancelled scan leaves the current tab.
        if (file.State != CsvFileState.Scanned)
        {
            return;
        }
        // Post-Scan Findings (index 4) when there are anomalies the user
        // needs to triage, the first tab (index 0) otherwise.
        SelectedTabIndex = file.Anomalies.Count > 0 ? 4 : 0;
    }

    public void AddFile(string path)
    {
        // The dialog filter is only a hint, so reject anything that isn't
        // a .las file by extension.
        if (!Path.GetExtension(path).Equals(".las", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(
                "Only LAS well-log files are handled by LAS Import. Use CSV Import for CSV or TXT files.",
                "LAS Import",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Dedup by full path, case-insensitively as on Windows.
        foreach (CsvImportFileItem existing in Files)
        {
            // Paths compare case-insensitively, so "C:\\A.las" and "c:\\a.las" count as one file.
            // Differently written paths to the same file are not merged.
            if (string.Equals(existing.Path, path, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }
        Files.Add(new CsvImportFileItem(path));
    }

    private void RemoveSelected()
    {
        if (SelectedFile != null) Files.Remove(SelectedFile);
    }

    private void ClearAll()
    {
        Files.Clear();
    }
}
