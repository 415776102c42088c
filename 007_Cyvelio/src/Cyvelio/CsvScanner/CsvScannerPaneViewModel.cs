using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Extensions;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using CoordinateSystemAddin.UI;
using Cyvelio.GroundModel.Core.CsvScanner;
using Cyvelio.GroundModel.Core.CsvScanner.Output;
using Cyvelio.Metadata;
using Microsoft.Extensions.Logging;
using System.Text;
using Autofac;
using FileGdb = ArcGIS.Core.Data.Geodatabase;

namespace Cyvelio.CsvScanner;

/// <summary>
/// Pane that drives the docked CSV / TXT import workflow: add files, scan them, review
/// anomalies and import into a file geodatabase.
/// </summary>
internal partial class CsvScannerPaneViewModel : TOCMapPaneProviderPane
{
    private const string _viewPaneID = "Cyvelio_CsvScannerPane";
    public ObservableCollection<CsvImportFileItem> Files { get; } = [];

    /// <summary>
    /// Suppresses <see cref="RefreshLiveImportState"/> while the "Import ✓" header checkbox
    /// is bulk-setting every row (<see cref="AllImportFilesChecked"/>), so toggling N rows
    /// refreshes the Import button task once instead of N times.
    /// </summary>
    private bool _bulkSettingAllChecked;

    private string _currentScanStatus = string.Empty;
    private string _currentImportStatus = string.Empty;
    private CsvImportFileItem? _selectedFile;
    private int _selectedTabIndex;
    private CancellationTokenSource? _scanCts;
    private bool _isScanInFlight;
    private bool _isImportInFlight;
    private string? _targetGdbPath;
    private SpatialReferenceItem? _targetSpatialReference;
    private bool _overwriteExistingTables;
    private OutputGeometryKind _outputGeometryKind;
    private bool _skipRowsWithAnomalies;
    private string? _geometryGroupByField;
    private readonly ILogger _logger = GroundModelCore.Resolve<ILogger>();
    /// <summary>
    /// Caps only the decoded raw-text preview, not the bytes passed to the scanner.
    /// </summary>
    private const int RawTextPreviewByteCap = 500_000;

    public CsvImportFileItem? SelectedFile
    {
        get => _selectedFile;
        set
        {
            CsvImportFileItem? old = _selectedFile;
            if (SetProperty(ref _selectedFile, value, () => SelectedFile))
            {
                // Handlers move only when the selection actually changes, so re-selecting the same
                // file never subscribes twice.
                UnsubscribeFromFile(old);
                SubscribeToFile(value);
                NotifyPropertyChanged(nameof(SelectedFileColumns));
                NotifyPropertyChanged(nameof(SelectedFileSupportsGroupedGeometry));
                NotifyPropertyChanged(nameof(IsGroupByEnabled));
                RefreshLiveImportState();
            }
        }
    }

    /// <summary>Hooks the file, its anomalies and its columns so edits refresh the post-scan preview.</summary>
    private void SubscribeToFile(CsvImportFileItem? file)
    {
        if (file is null) return;
        // CsvImportFileItem only raises PropertyChanged for its own fields; the anomaly and
        // column items raise their own events, so hook those too, otherwise picking an X/Y
        // role or editing a value never refreshes the preview text.
        file.PropertyChanged += OnSelectedFilePropertyChanged;
        file.Anomalies.CollectionChanged += OnSelectedFileAnomaliesChanged;
        foreach (AnomalyEditState a in file.Anomalies) a.PropertyChanged += OnSelectedFileAnomalyItemChanged;
        file.Columns.CollectionChanged += OnSelectedFileColumnsChanged;
        foreach (ColumnEditState c in file.Columns) c.PropertyChanged += OnSelectedFileColumnItemChanged;
    }

    /// <summary>
    /// Must detach exactly what SubscribeToFile attached; otherwise a previously selected file
    /// keeps raising PostScanPreview.
    /// </summary>
    private void UnsubscribeFromFile(CsvImportFileItem? file)
    {
        if (file is null) return;
        file.PropertyChanged -= OnSelectedFilePropertyChanged;
        file.Anomalies.CollectionChanged -= OnSelectedFileAnomaliesChanged;
        foreach (AnomalyEditState a in file.Anomalies) a.PropertyChanged -= OnSelectedFileAnomalyItemChanged;
        file.Columns.CollectionChanged -= OnSelectedFileColumnsChanged;
        foreach (ColumnEditState c in file.Columns) c.PropertyChanged -= OnSelectedFileColumnItemChanged;
    }

    private void OnSelectedFilePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => NotifyPropertyChanged(nameof(PostScanPreview));

    private void OnSelectedFileAnomalyItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => NotifyPropertyChanged(nameof(PostScanPreview));

    private void OnSelectedFileColumnItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => NotifyPropertyChanged(nameof(PostScanPreview));

    private void OnSelectedFileAnomaliesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Items added or removed after selection are hooked or unhooked here, because
        // SubscribeToFile only saw the items present at that moment.
        if (e.OldItems is not null)
            foreach (AnomalyEditState a in e.OldItems) a.PropertyChanged -= OnSelectedFileAnomalyItemChanged;
        if (e.NewItems is not null)
            foreach (AnomalyEditState a in e.NewItems) a.PropertyChanged += OnSelectedFileAnomalyItemChanged;
        NotifyPropertyChanged(nameof(PostScanPreview));
    }

    private void OnSelectedFileColumnsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (ColumnEditState c in e.OldItems) c.PropertyChanged -= OnSelectedFileColumnItemChanged;
        if (e.NewItems is not null)
            foreach (ColumnEditState c in e.NewItems) c.PropertyChanged += OnSelectedFileColumnItemChanged;
        NotifyPropertyChanged(nameof(PostScanPreview));
    }

    /// <summary>
    /// Columns of the currently selected file, for the grouped-geometry column picker.
    /// Null file yields an empty sequence.
    /// </summary>
    public IEnumerable<ColumnEditState> SelectedFileColumns => SelectedFile?.Columns ?? Enumerable.Empty<ColumnEditState>();

    /// <summary>True when a file is selected; feeds <see cref="IsGroupByEnabled"/>.</summary>
    public bool SelectedFileSupportsGroupedGeometry => SelectedFile is not null;

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetProperty(ref _selectedTabIndex, value, () => SelectedTabIndex);
    }

    public string CurrentScanStatus
    {
        get => _currentScanStatus;
        private set => SetProperty(ref _currentScanStatus, value, () => CurrentScanStatus);
    }

    public bool IsScanInFlight
    {
        get => _isScanInFlight;
        private set => SetProperty(ref _isScanInFlight, value, () => IsScanInFlight);
    }

    public bool IsImportInFlight
    {
        get => _isImportInFlight;
        private set => SetProperty(ref _isImportInFlight, value, () => IsImportInFlight);
    }

    public string CurrentImportStatus
    {
        get => _currentImportStatus;
        private set => SetProperty(ref _currentImportStatus, value, () => CurrentImportStatus);
    }

    /// <summary>
    /// Cancels only the scan. With no scan in flight, _scanCts is null and the click does nothing.
    /// </summary>
    public ICommand CancelScanCommand => new RelayCommand(
        () => { _scanCts?.Cancel(); },
        () => true);

    public string? TargetGdbPath
    {
        get => _targetGdbPath;
        set
        {
            if (SetProperty(ref _targetGdbPath, value, () => TargetGdbPath))
            {
                RefreshLiveImportState();
            }
        }
    }

    public SpatialReferenceItem? TargetSpatialReference
    {
        get => _targetSpatialReference;
        set
        {
            if (SetProperty(ref _targetSpatialReference, value, () => TargetSpatialReference))
            {
                NotifyPropertyChanged(nameof(TargetSpatialReferenceName));
                RefreshLiveImportState();
            }
        }
    }

    public string TargetSpatialReferenceName => _targetSpatialReference?.Name ?? "<not set>";

    public ICommand PickTargetSpatialReferenceCommand => new RelayCommand(() =>
    {
        var dlg = new CoordSysDialog();
        _ = dlg.ShowDialog();
        // Closing the dialog without a choice keeps the current reference.
        if (dlg.SpatialReference is null) return;
        SpatialReference sr = dlg.SpatialReference;
        TargetSpatialReference = new SpatialReferenceItem(sr.Name, sr.Wkid);
    });

    #region Map Preview command

    /// <summary>
    /// Add a transient graphics layer to the active ArcGIS Pro map showing the scanned
    /// geometry. Nothing is written to disk; it is intended as a fast sanity check before
    /// committing the import. Honours the current file's scan result + settings; does NOT
    /// mutate the pane's state.
    /// </summary>
    public ICommand MapPreviewCommand => new RelayCommand(
        async () => await ExecuteMapPreviewAsync(),
        () => CanExecuteMapPreview());

    private bool CanExecuteMapPreview()
    {
        CsvImportFileItem? file = SelectedFile;
        if (file?.ScanResult is null) return false;
        if (TargetSpatialReference is null) return false;
        GeometryKind effective = GetEffectiveGeometryKind(file);
        // Only point X/Y or X/Y/Z geometry can be previewed; any other effective kind disables the
        // button.
        if (effective is not (GeometryKind.XY or GeometryKind.XYZ)) return false;
        // A grouped preview needs the grouping column to resolve in this file, matching the import
        // gate.
        if (OutputGeometryKind != OutputGeometryKind.Points && ResolveGroupByColumnIndex(file) is null) return false;
        return true;
    }

    private async Task ExecuteMapPreviewAsync()
    {
        CsvImportFileItem? file = SelectedFile;
        if (file?.ScanResult is null || TargetSpatialReference is null) return;

        ScanResult scan = file.ScanResult;
        GeometryConfig geom = BuildGeometryConfig(file);
        // A manual X or Y replaces the column value for every row. Text that fails to parse gives
        // null, and the assigned column is used instead.
        double? fixedX = file.IsManualXSelected ? TryParseFixedCoordinate(file.FixedXText) : null;
        double? fixedY = file.IsManualYSelected ? TryParseFixedCoordinate(file.FixedYText) : null;
        int parseSkipped = 0;

        var flat = new List<Coordinate2D>();
        var groups = new Dictionary<string, List<Coordinate2D>>(StringComparer.Ordinal);
        // Grouped output buckets points by the raw text of the grouping column, compared
        // ordinally, so "A" and "a" form separate groups.
        bool useGroups = OutputGeometryKind != OutputGeometryKind.Points;
        int? gcIndex = useGroups ? geom.GroupByColumnIndex : null;

        // The preview reads the raw scanned rows. Anomaly actions, cell overrides and
        // Skip-rows-with-anomalies are not applied, and Z is dropped. Rows whose X or Y fails to
        // parse are only counted.
        for (int r = 0; r < scan.DataRows.Count; r++)
        {
            IReadOnlyList<string> row = scan.DataRows[r];
            if (!TryResolveX(row, geom, fixedX, scan.DecimalSeparator, out double x)) { parseSkipped++; continue; }
            if (!TryResolveY(row, geom, fixedY, scan.DecimalSeparator, out double y)) { parseSkipped++; continue; }
            var pt = new Coordinate2D(x, y);
            if (useGroups && gcIndex is int gc)
            {
                // A row too short to hold the grouping column lands in the "" bucket, so all such
                // rows form one group.
                string key = gc < row.Count ? row[gc] : "";
                if (!groups.TryGetValue(key, out List<Coordinate2D>? bucket))
                    groups[key] = bucket = [];
                bucket.Add(pt);
            }
            else
            {
                flat.Add(pt);
            }
        }

        int totalMatched = useGroups
            ? groups.Values.Sum(g => g.Count)
            : flat.Count;
        // When every row fails, nothing is added to the map; the message reports the skip count.
        if (totalMatched == 0)
        {
            _ = MessageBox.Show(
                $"No previewable geometry: every row's X/Y failed to parse ({parseSkipped} skipped).",
                "Map Preview", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        OutputGeometryKind outputKind = OutputGeometryKind;
        await QueuedTask.Run(() =>
        {
            MapView? mapView = MapView.Active;
            if (mapView is null)
            {
                _ = MessageBox.Show(
                    "Open a map view first — Map Preview plots into the active Pro map.",
                    "Map Preview", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Map map = mapView.Map;
            string previewName = $"CSV Preview – {Path.GetFileNameWithoutExtension(file.Path)}";

            // Drop any prior preview layer for this file so repeated clicks don't stack.
            IEnumerable<GraphicsLayer> existing = map.FindLayers(previewName, true).OfType<GraphicsLayer>();
            // ToList snapshots the matches before removal, so the map's layers don't change while
            // the lazy sequence is still being read. Files with the same base name share a layer
            // name and replace each other's preview.
            foreach (GraphicsLayer prior in existing.ToList())
                map.RemoveLayer(prior);

            ILayerFactory factory = LayerFactory.Instance;
            var newLayerParams = new GraphicsLayerCreationParams { Name = previewName };
            GraphicsLayer gl = factory.CreateLayer<GraphicsLayer>(newLayerParams, map);
            SpatialReference outputSr = SpatialReferenceBuilder.CreateSpatialReference(TargetSpatialReference.Wkid);

            // Single output draws every point as one multipoint graphic. Grouped output adds one
            // graphic per non-empty group, with vertices in file row order.
            if (outputKind == OutputGeometryKind.Points)
            {
                CIMPointSymbol pointSymbol = SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.RedRGB);
                pointSymbol.SetSize(6);
                gl.AddElement(new CIMMultipointGraphic
                {
                    Symbol = pointSymbol.MakeSymbolReference(),
                    Multipoint = MultipointBuilderEx.CreateMultipoint(flat, outputSr),
                });
            }
            else
            {
                CIMSymbolReference pointSymbolRef =
                    SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.RedRGB).MakeSymbolReference();
                CIMSymbolReference lineSymbolRef =
                    SymbolFactory.Instance.ConstructLineSymbol(ColorFactory.Instance.RedRGB, 1.5)
                        .MakeSymbolReference();
                CIMSymbolReference polySymbolRef =
                    SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.RedRGB)
                        .MakeSymbolReference();

                foreach (List<Coordinate2D> pts in groups.Values)
                {
                    if (pts.Count == 0)
                        continue;
                    switch (outputKind)
                    {
                        case OutputGeometryKind.Multipoint:
                            gl.AddElement(new CIMMultipointGraphic
                            {
                                Symbol = pointSymbolRef,
                                Multipoint = MultipointBuilderEx.CreateMultipoint(pts, outputSr),
                            });
                            break;
                        case OutputGeometryKind.Polyline:
                            gl.AddElement(new CIMLineGraphic
                            {
                                Symbol = lineSymbolRef,
                                Line = PolylineBuilderEx.CreatePolyline(pts, outputSr),
                            });
                            break;
                        case OutputGeometryKind.Polygon:
                            gl.AddElement(new CIMPolygonGraphic
                            {
                                Symbol = polySymbolRef,
                                Polygon = PolygonBuilderEx.CreatePolygon(pts, outputSr),
                            });
                            break;
                    }
                }
            }
            gl.ClearSelection();
            // The view zooms only when it is ready; otherwise the layer is still added, but the
            // extent stays where it was.
            if (mapView.IsReady)
                _ = mapView.ZoomTo(gl, false, null);
        });
    }

    private static bool TryResolveX(IReadOnlyList<string> row, GeometryConfig geom, double? fixedX, char decSep, out double x)
    {
        // A fixed coordinate wins over the column. A missing column index, or a row shorter than
        // that index, makes the row unusable.
        if (fixedX is double f) { x = f; return true; }
        if (geom.XColumnIndex is not int xi || xi >= row.Count) { x = 0; return false; }
        return CoordinateParse.TryParseDouble(row[xi], decSep, out x);
    }

    private static bool TryResolveY(IReadOnlyList<string> row, GeometryConfig geom, double? fixedY, char decSep, out double y)
    {
        if (fixedY is double f) { y = f; return true; }
        if (geom.YColumnIndex is not int yi || yi >= row.Count) { y = 0; return false; }
        return CoordinateParse.TryParseDouble(row[yi], decSep, out y);
    }

    #endregion

    #region Overwrite + anomaly handling

    /// <summary>
    /// When true, an existing destination table is dropped before the import writes it;
    /// when false, files whose destination exists transition to
    /// <see cref="CsvFileState.SkippedCollision"/>.
    /// </summary>
    public bool OverwriteExistingTables
    {
        get => _overwriteExistingTables;
        set => SetProperty(ref _overwriteExistingTables, value, () => OverwriteExistingTables);
    }

    private static Task<bool> TableExistsAsync(string gdbPath, string name)
    {
        // Geodatabase calls go through QueuedTask because the Pro SDK requires them on its main
        // CIM thread.
        return QueuedTask.Run(() =>
        {
            try
            {
                using var gdb = new FileGdb(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
                using TableDefinition? def = gdb.GetDefinition<TableDefinition>(name);
                return def is not null;
            }
            catch { return false; }
        });
    }

    private static async Task DropTableAsync(string gdbPath, string name)
    {
        // The Delete tool gets the table's path inside the gdb, joined with a backslash: X.gdb
        // plus pits gives X.gdb\pits.
        string inputPath = $"{gdbPath}\\{name}";
        IGPResult result = await Geoprocessing.ExecuteToolAsync("management.Delete",
            new[] { inputPath },
            null, null, null,
            GPExecuteToolFlags.None);
        if (result.IsFailed)
            throw new InvalidOperationException(
                $"Delete failed for {inputPath}: {string.Join("; ", result.ErrorMessages.Select(m => m.Text))}");
    }

    private async Task<CollisionResolution> ResolveTableCollisionAsync(string gdbPath, string name)
    {
        // TableExistsAsync treats any failure to open the gdb or read the definition as "absent",
        // so such a name goes on to the write.
        if (!await TableExistsAsync(gdbPath, name)) return CollisionResolution.None;
        if (!OverwriteExistingTables) return CollisionResolution.Skip;
        // With overwrite on, the existing table is deleted here, before the caller starts its
        // write.
        await DropTableAsync(gdbPath, name);
        return CollisionResolution.Overwrite;
    }

    #endregion

    #region Output geometry kind + Skip-rows + group-by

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

    public bool UsesGroupedGeometry => OutputGeometryKind != OutputGeometryKind.Points;

    public bool IsGroupByEnabled => UsesGroupedGeometry && SelectedFileSupportsGroupedGeometry;

    /// <summary>
    /// When true, data rows carrying any anomaly are dropped entirely (won't be inserted).
    /// Implemented as a synthetic <see cref="UseForAllRule"/> with
    /// <see cref="UseForAllScope.AllRemaining"/> + <see cref="AnomalyAction.SkipRow"/> so it
    /// flows through the existing rule pipeline.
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

    public string? GeometryGroupByField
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
    /// Re-evaluates <see cref="CanImport"/>, <see cref="ImportHint"/>, and other dependent
    /// properties whenever a field they read changes, so the Import button follows the
    /// user ticking "Import ✓" or picking a target GDB.
    /// </summary>
    private void RefreshLiveImportState()
    {
        // CanImport raises no change notification. The requery makes WPF re-run ImportCommand's
        // CanExecute, which reads it.
        CommandManager.InvalidateRequerySuggested();
        // INotifyPropertyChanged-driven bindings (header ✓, hint text, preview) only refresh
        // when we push them explicitly; the CommandManager requery above doesn't cover those.
        NotifyPropertyChanged(nameof(AllImportFilesChecked));
        NotifyPropertyChanged(nameof(ImportHint));
        NotifyPropertyChanged(nameof(PostScanPreview));
    }

    /// <summary>
    /// Predicted import outcome paragraph shown at the top of the Import tab.
    /// Re-evaluated on every settings change and anomaly action change.
    /// </summary>
    public string PostScanPreview
    {
        get
        {
            CsvImportFileItem? file = SelectedFile;
            if (file is null)
                return "Add and scan a file to preview the import.";
            if (file.ScanResult is null)
                return "Scan this file to preview the import.";

            string? settingsIssue = ComputeSettingsIssue(file);
            double? fixedX = file.IsManualXSelected ? TryParseFixedCoordinate(file.FixedXText) : null;
            double? fixedY = file.IsManualYSelected ? TryParseFixedCoordinate(file.FixedYText) : null;
            double? fixedZ = file.IsManualZSelected ? TryParseFixedCoordinate(file.FixedZText) : null;

            // Carry through Skip-rows-with-anomalies as an extra synthetic UseForAll rule, so the
            // preview counts match what the import would actually do.
            var rules = file.UseForAllRules.ToList();
            // The synthetic rule goes into a copy, so turning the option off leaves the file's own
            // rules untouched.
            if (SkipRowsWithAnomalies)
                rules.Add(new UseForAllRule(UseForAllScope.AllRemaining, null, null, AnomalyAction.SkipRow));

            ImportPredictionInputs inputs = new(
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

    private static string FormatPreview(ImportPrediction p)
    {
        // Invalid settings replace the whole sentence with the issue text, or with a generic note
        // when no issue text is given.
        if (!p.SettingsValid)
            return p.SettingsIssue ?? "Settings incomplete.";

        string estimateTag = p.IsEstimate ? " (estimated)" : "";
        int skipped = p.RowsSkippedBadGeometry + p.RowsSkippedByAction;
        if (skipped == 0)
        {
            // The singular wording is used only when nothing skips; the skip sentence below always
            // uses plain counts.
            if (p.RowsToImport == 1)
                return "If you click Import now: 1 row will import" + estimateTag + ".";
            return $"If you click Import now: {p.RowsToImport:N0} rows will import{estimateTag}.";
        }

        var reasons = new List<string>();
        if (p.RowsSkippedBadGeometry > 0) reasons.Add($"{p.RowsSkippedBadGeometry:N0} unparseable X/Y/Z");
        if (p.RowsSkippedByAction > 0) reasons.Add($"{p.RowsSkippedByAction:N0} SkipRow chosen");
        // For example, 100 to import, 3 bad geometry and 2 SkipRow give "If you click Import now:
        // 100 will import, 5 will skip (3 unparseable X/Y/Z, 2 SkipRow chosen)."
        return $"If you click Import now: {p.RowsToImport:N0} will import, {skipped:N0} will skip ({string.Join(", ", reasons)}){estimateTag}.";
    }

    /// <summary>Replaces non-identifier characters with '_' and guards a leading digit.</summary>
    private static string SanitizeFcName(string raw)
    {
        var sb = new StringBuilder();
        string trimmed = raw.Trim();
        // char.IsLetterOrDigit keeps Unicode letters and digits, so "é" survives; spaces, dashes
        // and dots become '_'. For example, " 3 pits-north " becomes "3_pits_north", then
        // "_3_pits_north" below.
        foreach (char c in trimmed)
            sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
        // Empty or whitespace-only input ends up empty at this point and is named "import".
        if (sb.Length == 0) sb.Append("import");
        if (char.IsDigit(sb[0])) sb.Insert(0, '_');
        return sb.ToString();
    }

    #endregion

    #region Target gdb picker command

    public ICommand PickTargetGdbCommand => new RelayCommand(PickTargetGdb);

    private void PickTargetGdb()
    {
        var dlg = new OpenItemDialog
        {
            Title = "Pick target file geodatabase (.gdb)",
            MultiSelect = false,
            BrowseFilter = new BrowseProjectFilter("esri_browseDialogFilters_geodatabases_file"),
        };
        if (dlg.ShowDialog() != true) return;
        // Only the first picked item is used; cancelling keeps the current path.
        Item? item = dlg.Items?.FirstOrDefault();
        if (item is not null)
            TargetGdbPath = item.Path;
    }

    #endregion

    #region Per-file scan + Z auto-resolve helpers

    /// <summary>
    /// Resolves vertical unit + domain defaults from the scanner's metadata block and stamps
    /// them on <paramref name="file"/>'s VerticalDomain / VerticalUnit, unless those are
    /// already set. When a Z column is assigned, also sets FlipZSign from the sign of the
    /// majority of its values.
    /// </summary>
    private async Task ApplyAutoResolvedSettingsAsync(CsvImportFileItem file, CancellationToken ct)
    {
        ScanResult? scan = file.ScanResult;
        if (scan is null) return;

        bool zAssigned = file.Columns.Any(c => c.Role == ColumnRole.Z);
        (UnitDimension dimension, ZUnit unit) = VerticalUnitResolver.Resolve(scan.MetadataBlock, zAssigned);

        // Only unspecified values are filled, so a domain or unit already set on the file survives
        // a re-scan.
        if (file.VerticalDomain == UnitDimension.Unspecified) file.VerticalDomain = dimension;
        if (file.VerticalUnit == ZUnit.Unspecified) file.VerticalUnit = unit;

        // Z-sign auto-flip. Offload the per-value parse to the thread pool with a polling
        // cancellation guard — full-file Z-column values can be tens of millions on a
        // large .xyz.
        if (file.Columns.FirstOrDefault(c => c.Role == ColumnRole.Z) is { } zCol)
        {
            int zIndex = zCol.Index;
            char decimalSeparator = scan.DecimalSeparator;
            bool flip = await Task.Run(() =>
            {
                int positive = 0, negative = 0;
                for (int i = 0; i < scan.DataRows.Count; i++)
                {
                    // 0x1FFF is 8191, so the mask tests for cancellation on rows 0, 8192, 16384
                    // and so on, rather than on every row.
                    if ((i & 0x1FFF) == 0) ct.ThrowIfCancellationRequested();
                    IReadOnlyList<string> row = scan.DataRows[i];
                    if (zIndex >= row.Count) continue;
                    string raw = row[zIndex];
                    // The scanner's decimal separator is swapped for '.' so the invariant-culture
                    // parse accepts it. With ',' as the separator, "-12,5" becomes "-12.5".
                    if (decimalSeparator != '.') raw = raw.Replace(decimalSeparator, '.');
                    if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) continue;
                    if (v > 0) positive++;
                    else if (v < 0) negative++;
                }
                // Zeros and unparseable or missing values count toward neither side. A tie,
                // including a column with no usable values, gives false. For example, 700 positive
                // and 300 negative values give true.
                return positive > negative;
            }, ct);
            // Unlike the unit and domain above, FlipZSign is reassigned on every scan that finds a
            // Z column, replacing any earlier value on the file.
            file.FlipZSign = flip;
        }
    }

    #endregion

    #region Commands

    public ICommand AddFilesCommand => new RelayCommand(AddFiles);

    public ICommand RemoveSelectedCommand => new RelayCommand(
        RemoveSelected,
        () => SelectedFile is not null);

    public ICommand ClearAllCommand => new RelayCommand(
        ClearAll,
        () => Files.Count > 0);

    public ICommand ScanSelectedCommand => new RelayCommand(
        async () => await ScanFiles([SelectedFile!]),
        () => SelectedFile is not null);

    /// <summary>
    /// Only Added and ScanFailed files are scanned. Already scanned or imported files are
    /// re-scanned through Scan on the selected file.
    /// </summary>
    public ICommand ScanAllCommand => new RelayCommand(
        async () => await ScanFiles(Files.Where(f => f.State is CsvFileState.Added or CsvFileState.ScanFailed).ToList()),
        () => Files.Any(f => f.State is CsvFileState.Added or CsvFileState.ScanFailed));

    /// <summary>
    /// Datasets (and anything already scanned or previously imported) with a scan — the
    /// set the Import command iterates. <see cref="CsvFileState.Importing"/> is deliberately
    /// excluded (busy), as are datasets that have never been scanned.
    /// </summary>
    private static bool IsImportableState(CsvFileState state) =>
        state is CsvFileState.Scanned
            or CsvFileState.Imported
            or CsvFileState.ImportFailed
            or CsvFileState.SkippedCollision;

    /// <summary>
    /// Import is enabled once at least one dataset is ticked (<see cref="CsvImportFileItem.IsCheckedForImport"/>)
    /// with scan results, a target gdb is picked, (for XY imports) a spatial reference
    /// is picked, coordinates are complete and, for grouped output, the grouping column
    /// resolves in every checked file.
    /// </summary>
    public bool CanImport
    {
        get
        {
            if (TargetGdbPath is null) return false;
            // Only ticked files that are in an importable state satisfy this gate.
            if (!Files.Any(f => f.IsCheckedForImport && IsImportableState(f.State))) return false;
            if (Files.Any(f => f.IsCheckedForImport && HasEffectiveGeometry(f)) && TargetSpatialReference is null) return false;
            if (Files.Any(f => f.IsCheckedForImport && HasIncompleteCoordinateDefinition(f))) return false;
            if (UsesGroupedGeometry && Files.Any(f => f.IsCheckedForImport && GroupedGeometryAppliesTo(f))
                                    && string.IsNullOrWhiteSpace(GeometryGroupByField)) return false;
            if (UsesGroupedGeometry && Files.Any(f => f.IsCheckedForImport
                                                      && GroupedGeometryAppliesTo(f)
                                                      && ResolveGroupByColumnIndex(f) is null))
                return false;
            return true;
        }
    }

    /// <summary>
    /// Tri-state value for the "Import ✓" header checkbox: true/false when all datasets
    /// agree, null when there's a mix. Assigning it sets every dataset, so one click
    /// re-ticks them all after a partial selection.
    /// </summary>
    public bool? AllImportFilesChecked
    {
        get
        {
            // An empty list reads as unchecked rather than mixed.
            if (Files.Count == 0)
                return false;
            bool anyChecked = false;
            bool anyUnchecked = false;
            foreach (CsvImportFileItem f in Files)
            {
                if (f.IsCheckedForImport)
                    anyChecked = true;
                else
                    anyUnchecked = true;
            }
            if (!anyUnchecked)
                return true;
            if (!anyChecked)
                return false;
            return null;
        }
        set
        {
            // Assigning null, the mixed state, leaves every row as it is.
            if (value is null || Files.Count == 0)
                return;
            // The flag is cleared in the finally block so a throwing row setter can't leave
            // per-row refreshes suppressed. One refresh follows the loop.
            _bulkSettingAllChecked = true;
            try
            {
                foreach (CsvImportFileItem f in Files)
                    f.IsCheckedForImport = value.Value;
            }
            finally
            {
                _bulkSettingAllChecked = false;
            }
            RefreshLiveImportState();
        }
    }

    /// <summary>
    /// Tooltip on the disabled Import button, naming exactly which gate is unmet. Empty
    /// string when <see cref="CanImport"/> is true (so no tooltip shows on an enabled button).
    /// Checked in the same order as the gates above.
    /// </summary>
    public string ImportHint
    {
        get
        {
            if (Files.Count == 0)
                return "Add files to enable Import.";
            // These two messages come before the gates CanImport checks, so they take precedence
            // over them.
            if (Files.Any(f => f.State == CsvFileState.Importing))
                return "Import in progress...";
            if (!Files.Any(f => IsImportableState(f.State)))
                return "Scan the files (Scan All) before Import.";
            if (!Files.Any(f => f.IsCheckedForImport && IsImportableState(f.State)))
                return "Tick the Import column for the files to import.";
            if (TargetGdbPath is null)
                return "Pick an output geodatabase to enable Import.";
            if (Files.Any(f => f.IsCheckedForImport && HasEffectiveGeometry(f))
                && TargetSpatialReference is null)
                return "Pick a Spatial Reference (toolbar above) to enable Import.";
            if (Files.Any(f => f.IsCheckedForImport && HasIncompleteCoordinateDefinition(f)))
                return "Define both X and Y coordinates, either in Columns or in the Coordinates group.";
            bool checkedHaveGrouped = Files.Any(f => f.IsCheckedForImport && GroupedGeometryAppliesTo(f));
            if (UsesGroupedGeometry && checkedHaveGrouped
                && string.IsNullOrWhiteSpace(GeometryGroupByField))
                return "Pick a grouping column for multipoint, polyline, or polygon import.";
            if (UsesGroupedGeometry && Files.Any(f => f.IsCheckedForImport
                                                      && GroupedGeometryAppliesTo(f)
                                                      && ResolveGroupByColumnIndex(f) is null))
                return "The selected grouping column must exist in every checked file.";
            return "";
        }
    }

    public ICommand ImportCommand => new RelayCommand(
        async () => await ImportAll(),
        () => CanImport);

    private async Task ImportAll()
    {
        if (IsImportInFlight) return;
        string? gdb = TargetGdbPath;
        if (gdb is null) return;

        // One target instance is reused for every file.
        var target = new ArcGisFeatureClassTarget(GroundModelModule.Container.Resolve<IMetadataService>());
        int checkedCount = Files.Count(x => x.IsCheckedForImport && IsImportableState(x.State));
        _logger.LogInformation($"CSV Import starting: {checkedCount} file(s) into {gdb}");
        // Both are reset in the finally block, so the in-flight flag and status clear even when
        // ImportAllCore throws.
        IsImportInFlight = true;
        CurrentImportStatus = "Preparing import…";
        try
        {
            await ImportAllCore(gdb, target);
            _logger.LogInformation("CSV Import finished.");
        }
        finally
        {
            IsImportInFlight = false;
            CurrentImportStatus = string.Empty;
        }
    }

    private async Task ImportAllCore(string gdb, ArcGisFeatureClassTarget target)
    {
        int filesImported = 0;
        int totalDataRows = 0;
        int totalPreambleRows = 0;
        int totalSkipped = 0;
        int dataFcSkipped = 0;
        var failures = new System.Text.StringBuilder();
        var skippedLinesByFile = new List<(string Name, SkippedLineRecord Line)>();

        List<CsvImportFileItem> importTargets = [.. Files.Where(x => x.IsCheckedForImport && IsImportableState(x.State))];

        // Answering No stops the whole batch before any file is written or changes state.
        if (importTargets.Any(f => !HasEffectiveGeometry(f)))
        {
            MessageBoxResult proceed = MessageBox.Show(
                "One or more selected files have no X/Y coordinates assigned. " +
                "They will be imported as non-spatial tables instead of feature classes. Continue?",
                "CSV Import",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (proceed != MessageBoxResult.Yes)
                return;
        }

        // Block import if any predicted failure mode is present. Aggregate ALL issues
        // and surface them together so the user fixes everything in one pass instead
        // of discovering them one at a time either in the prediction badge or as
        // "ImportFailed" rows in the file list afterwards.
        var preErrors = new StringBuilder();

        var coordDefIssues = importTargets.Where(HasIncompleteCoordinateDefinition).Select(f => f.Name).ToList();
        if (coordDefIssues.Count > 0)
        {
            preErrors.AppendLine("• Incomplete coordinate definition (define both X and Y in Columns or in the Coordinates group):");
            foreach (string name in coordDefIssues) preErrors.AppendLine($"    – {name}");
            preErrors.AppendLine();
        }

        if (UsesGroupedGeometry && importTargets.Any(GroupedGeometryAppliesTo))
        {
            if (string.IsNullOrWhiteSpace(GeometryGroupByField))
            {
                preErrors.AppendLine("• Multipoint / polyline / polygon import requires a grouping column to be picked.");
                preErrors.AppendLine();
            }
            else
            {
                var missingGroup = importTargets
                    .Where(f => GroupedGeometryAppliesTo(f) && ResolveGroupByColumnIndex(f) is null)
                    .Select(f => f.Name)
                    .ToList();
                if (missingGroup.Count > 0)
                {
                    preErrors.AppendLine("• The selected grouping column is missing in:");
                    foreach (string name in missingGroup) preErrors.AppendLine($"    – {name}");
                    preErrors.AppendLine();
                }
            }
        }

        // Any collected issue aborts the whole batch; no file is written and no state changes.
        if (preErrors.Length > 0)
        {
            string body = "Cannot import — fix the issues below first:\n\n" + preErrors.ToString().TrimEnd();
            _logger.LogWarning($"CSV Import blocked: {Environment.NewLine}{body}");
            _ = MessageBox.Show(body, "CSV Import", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        foreach (CsvImportFileItem f in importTargets)
        {
            string intendedName = SanitizeFcName(Path.GetFileNameWithoutExtension(f.Path));
            // Mirrors the CanImport spatial reference gate, but fails only this file instead of
            // blocking the batch.
            if (HasEffectiveGeometry(f) && TargetSpatialReference is null)
            {
                f.State = CsvFileState.ImportFailed;
                failures.AppendLine($"{f.Name}: no Spatial Reference set (use the Browse… button next to Spatial Reference in the toolbar)");
                continue;
            }

            // Resolved per file before its state changes. A Skip marks the file SkippedCollision
            // and counts it in the summary without writing anything.
            CollisionResolution collision;
            try { collision = await ResolveTableCollisionAsync(gdb, intendedName); }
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
            // Track created table paths so we can roll back if a later step fails after the
            // data write has already committed — otherwise a preamble failure leaves an orphan
            // FC in the target gdb and the next import attempt trips Collision.Skip.
            string? createdDataFcName = null;
            string? createdPreambleName = null;
            try
            {
                // Same synthetic Skip-rows rule as the preview uses.
                var rules = f.UseForAllRules.ToList();
                // Added to a copy here as well, so the file's rule list never gains the synthetic
                // entry.
                if (SkipRowsWithAnomalies)
                    rules.Add(new UseForAllRule(UseForAllScope.AllRemaining, null, null, AnomalyAction.SkipRow));
                // Materialize via Select().ToList() so the pane's ObservableCollection
                // isn't enumerated live.
                FieldMap fieldMap = AnomalyActionResolver.Resolve(
                    f.Anomalies.Select(a => a.Anomaly).ToList(),
                    rules,
                    f.CellOverrides,
                    f.InsertedValues);
                GeometryConfig geom = BuildGeometryConfig(f);

                double? fixedX = f.IsManualXSelected ? TryParseFixedCoordinate(f.FixedXText) : null;
                double? fixedY = f.IsManualYSelected ? TryParseFixedCoordinate(f.FixedYText) : null;
                double? fixedZ = f.IsManualZSelected ? TryParseFixedCoordinate(f.FixedZText) : null;
                var importOptions = new ImportOptions(
                    TargetGdbPath: gdb,
                    TargetFeatureClassName: intendedName,
                    OnCollision: CollisionAction.Append,
                    FixedX: fixedX,
                    FixedY: fixedY,
                    FixedZ: fixedZ,
                    null,
                    null);

                // The file name prefixes the status only when more than one file is importing.
                string statusPrefix = importTargets.Count > 1 ? $"{f.Name}: " : "";
                // Progress<T> is created on the UI thread and posts each report back there, so the
                // writer may report from any thread and CurrentImportStatus still updates safely
                // for binding.
                var progress = new Progress<ImportProgress>(p => CurrentImportStatus = FormatImportStatus(p, statusPrefix));
                // The pane passes CancellationToken.None, so once a file's write starts, nothing
                // in the pane can cancel it.
                ImportResult wr = await target.WriteAsync(f.ScanResult!, fieldMap, geom, importOptions, progress, CancellationToken.None);
                if (!wr.Success) throw new InvalidOperationException(wr.ErrorMessage ?? "data write failed");
                // The metadata table is named from the table the writer actually created, not from
                // intendedName, so the two tables stay paired.
                createdDataFcName = Path.GetFileName(wr.FeatureClassPath);
                totalDataRows += wr.RowsInserted;
                totalSkipped += wr.RowsSkipped;
                foreach (SkippedLineRecord line in wr.SkippedLines)
                    skippedLinesByFile.Add((f.Name, line));

                // Preamble table — file-level metadata, one table per data file, named
                // <DataFcName>_Metadata.
                IReadOnlyList<PreambleEntry> preambleEntries = BuildPreambleEntries(f);
                if (preambleEntries.Count > 0)
                {
                    string preambleFcName = createdDataFcName + "_Metadata";
                    CollisionResolution preambleCollision = await ResolveTableCollisionAsync(gdb, preambleFcName);
                    // A metadata collision with overwrite off skips only the metadata table. The
                    // data table stays, and the file still counts as imported.
                    if (preambleCollision != CollisionResolution.Skip)
                    {
                        var preambleTarget = new PreambleTableWriter();
                        ImportResult pr = await preambleTarget.WriteAsync(
                            preambleEntries, gdb, createdDataFcName, CancellationToken.None);
                        if (!pr.Success) throw new InvalidOperationException(pr.ErrorMessage ?? "preamble write failed");
                        createdPreambleName = Path.GetFileName(pr.FeatureClassPath);
                        totalPreambleRows += pr.RowsInserted;
                    }
                }

                f.State = CsvFileState.Imported;
                // Un-tick so a repeat Import click doesn't re-import the same file again;
                // the user re-ticks explicitly if they want to overwrite into the same gdb.
                f.IsCheckedForImport = false;
                filesImported++;
            }
            catch (Exception ex)
            {
                // Best-effort rollback: a preamble failure after the data FC committed would
                // otherwise leave an orphan table that trips Collision.Skip on the next click.
                // The preamble table is dropped first, then the data table.
                try
                {
                    // Only tables whose names were recorded after a successful write are dropped,
                    // so a failed data write drops nothing here.
                    if (createdPreambleName is not null) await DropTableAsync(gdb, createdPreambleName);
                    if (createdDataFcName is not null) await DropTableAsync(gdb, createdDataFcName);
                }
                catch { /* swallow — the original failure below is what we surface */ }

                f.State = CsvFileState.ImportFailed;
                failures.AppendLine($"{f.Name}: {ex.Message}");
            }
            createdDataFcName = null;
            createdPreambleName = null;
        }

        // Grey out the rows we just imported straight away — a repeat Import click at this
        // point would otherwise pick them up again and re-append.
        CommandManager.InvalidateRequerySuggested();

        var summary = new System.Text.StringBuilder();
        summary.Append($"Imported {filesImported} file(s). ");
        summary.AppendLine($"Data rows: {totalDataRows}; preamble rows: {totalPreambleRows}; skipped: {totalSkipped}.");
        if (dataFcSkipped > 0)
        {
            summary.AppendLine();
            summary.AppendLine($"{dataFcSkipped} file(s) skipped — destination feature class already exists (tick \"Overwrite existing tables\" to replace).");
        }
        if (failures.Length > 0)
        {
            summary.AppendLine();
            summary.Append("Failures:");
            summary.AppendLine();
            summary.Append(failures.ToString());
        }
        if (skippedLinesByFile.Count > 0)
        {
            summary.AppendLine();
            summary.AppendLine();
            // Only the first 10 skipped lines across all files are listed. With 25 collected, 10
            // are shown and the tail reads "… and 15 more".
            summary.AppendLine($"Skipped rows (showing first {Math.Min(10, skippedLinesByFile.Count)} of {skippedLinesByFile.Count}):");
            for (int i = 0; i < Math.Min(10, skippedLinesByFile.Count); i++)
            {
                (string name, SkippedLineRecord line) = skippedLinesByFile[i];
                summary.AppendLine($"  {name}, line {line.FileLine}: {line.Reason}");
            }
            if (skippedLinesByFile.Count > 10)
                summary.AppendLine($"  … and {skippedLinesByFile.Count - 10:N0} more (not shown).");
        }
        _ = MessageBox.Show(summary.ToString(), "CSV Import");
    }

    private static bool HasAssignedGeometry(CsvImportFileItem file)
        => file.Columns.Any(c => c.Role is ColumnRole.X or ColumnRole.Y or ColumnRole.Z);

    private bool HasEffectiveGeometry(CsvImportFileItem file)
        => GetEffectiveGeometryKind(file) != GeometryKind.None;

    private bool GroupedGeometryAppliesTo(CsvImportFileItem file)
        => HasEffectiveGeometry(file);

    private int? ResolveGroupByColumnIndex(CsvImportFileItem file)
    {
        // Matches the sanitized field name case-insensitively, so "Hole_ID" finds "hole_id". A
        // blank or unmatched name gives null, which the gates treat as a missing column.
        if (string.IsNullOrWhiteSpace(GeometryGroupByField)) return null;
        return file.Columns.FirstOrDefault(c =>
            string.Equals(c.SanitizedFieldName, GeometryGroupByField, StringComparison.OrdinalIgnoreCase))?.Index;
    }

    private static double? TryParseFixedCoordinate(string? value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;

    /// <summary>
    /// Build a <see cref="GeometryConfig"/> from the column roles on a file. If no X/Y
    /// columns are assigned, X/Y stay null and the writer falls back to a non-spatial
    /// table write.
    /// </summary>
    private GeometryConfig BuildGeometryConfig(CsvImportFileItem f)
    {
        // If several columns share a role, the first in column order is used.
        int? xIdx = f.Columns.FirstOrDefault(c => c.Role == ColumnRole.X)?.Index;
        int? yIdx = f.Columns.FirstOrDefault(c => c.Role == ColumnRole.Y)?.Index;
        int? zIdx = f.Columns.FirstOrDefault(c => c.Role == ColumnRole.Z)?.Index;
        // The fallback WKID applies only when no reference is picked. CanImport keeps geometry
        // files from importing in that state, but the prediction still builds with it.
        int wkid = TargetSpatialReference?.Wkid ?? 4326;
        return new GeometryConfig(
            Kind: GetEffectiveGeometryKind(f),
            XColumnIndex: xIdx,
            YColumnIndex: yIdx,
            ZColumnIndex: zIdx,
            FlipZSign: f.FlipZSign,
            SpatialReferenceWkid: wkid.ToString(CultureInfo.InvariantCulture),
            VerticalDomain: f.VerticalDomain,
            ZUnit: f.VerticalUnit,
            0d,
            OutputGeometryKind: OutputGeometryKind,
            GroupByColumnIndex: OutputGeometryKind == OutputGeometryKind.Points ? null : ResolveGroupByColumnIndex(f));
    }

    /// <summary>
    /// The preamble rows of a scanned file, as the ordered <see cref="PreambleEntry"/>
    /// list the preamble table writer expects.
    /// </summary>
    private static IReadOnlyList<PreambleEntry> BuildPreambleEntries(CsvImportFileItem f)
    {
        // LAS imports route their preamble elsewhere, so the CSV-side preamble table
        // writer skips them here.
        if (f.IsLas || f.ScanResult is null)
            return Array.Empty<PreambleEntry>();
        return f.PreambleTablePreview;
    }

    #endregion

    #region Anomaly cascade commands (CommandParameter = AnomalyEditState)

    public ICommand ApplyToColumnCommand => new RelayCommand(p =>
    {
        if (p is AnomalyEditState src) ApplyToColumn(src);
    }, () => true);

    public ICommand ApplyToSameValueCommand => new RelayCommand(p =>
    {
        if (p is AnomalyEditState src) ApplyToSameValue(src);
    }, () => true);

    public ICommand ApplyToAllRemainingCommand => new RelayCommand(p =>
    {
        if (p is AnomalyEditState src) ApplyToAllRemaining(src);
    }, () => true);

    private void ApplyToColumn(AnomalyEditState src)
    {
        CsvImportFileItem? file = SelectedFile;
        if (file is null) return;
        // The rule is recorded for the resolver, and the matching rows in the list are updated
        // too, so the grid shows the chosen action.
        file.UseForAllRules.Add(new UseForAllRule(UseForAllScope.Column, src.ColumnIndex, null, src.Action));
        foreach (AnomalyEditState a in file.Anomalies)
            if (a.ColumnIndex == src.ColumnIndex) a.Action = src.Action;
    }

    private void ApplyToSameValue(AnomalyEditState src)
    {
        CsvImportFileItem? file = SelectedFile;
        if (file is null) return;
        file.UseForAllRules.Add(new UseForAllRule(UseForAllScope.SameValue, null, src.RawValue, src.Action));
        // Matching uses exact, case-sensitive string equality on the raw value.
        foreach (AnomalyEditState a in file.Anomalies)
            if (a.RawValue == src.RawValue) a.Action = src.Action;
    }

    private void ApplyToAllRemaining(AnomalyEditState src)
    {
        CsvImportFileItem? file = SelectedFile;
        if (file is null) return;
        int total = file.Anomalies.Count;
        // Confirmation is asked only above 50 anomalies; 50 or fewer are applied at once.
        if (total > 50)
        {
            MessageBoxResult confirm = MessageBox.Show(
                $"Apply '{src.Action}' to all {total} anomalies? This cannot be undone in this session.",
                "Apply to all remaining anomalies",
                MessageBoxButton.YesNo);
            if (confirm != MessageBoxResult.Yes) return;
        }
        file.UseForAllRules.Add(new UseForAllRule(UseForAllScope.AllRemaining, null, null, src.Action));
        foreach (AnomalyEditState a in file.Anomalies)
            a.Action = src.Action;
    }

    #endregion

    #region Scan execution

    // Builds a ScanOptions record from the file item's row overrides, with a MaxScanRows
    // cap derived from the file size.
    private static ScanOptions BuildScanOptionsForFile(CsvImportFileItem f)
    {
        // First-scan default (ScanResult == null): explicitly ask for auto-detect so
        // the scanner honours the confidence threshold even if user widgets happen
        // to already hold leftover values. Otherwise the first scan of a TXT file with
        // a #-commented preamble silently lands as .None because nothing applied the
        // auto-rule.
        bool firstScan = f.ScanResult is null;
        // An explicit header index always wins. Without one, the first scan asks for Auto while
        // every later scan sends None.
        RowOverride headerRow = f.HeaderRowIndex is int hi
            ? RowOverride.At(hi)
            : (firstScan ? RowOverride.Auto : RowOverride.None);
        // Unlike the header row, the unit row falls back to Auto on every scan, first or not.
        RowOverride unitRow = f.UnitRowIndex is int ui
            ? RowOverride.At(ui)
            : RowOverride.Auto;
        long fileLength = 0L;
        // If the file cannot be stat'ed, the length stays 0 and the row cap is derived from that
        // value.
        try { fileLength = new System.IO.FileInfo(f.Path).Length; } catch { }
        int? maxScanRows = Scanner.DeriveMaxScanRows(fileLength, 0);
        return ScanOptions.Default with
        {
            FilePath = f.Path,
            // No fallback: an empty pane CommentPrefix reaches the scanner as an empty
            // string, which the scanner treats as "no comment filter".
            CommentPrefix = string.IsNullOrEmpty(f.CommentPrefix) ? "" : f.CommentPrefix,
            HeaderRowOverride = headerRow,
            UnitRowOverride = unitRow,
            FirstDataRowOverride = f.FirstDataRowOverride,
            LastDataRowOverride = f.LastDataRowOverride,
            PreambleStartRow = f.PreambleStartRow,
            PreambleStopRow = f.PreambleStopRow,
            PreambleKvSeparator = f.PreambleKvSeparator,
            // Cap derived from the file size: small files run unlimited, large files are sampled.
            MaxScanRows = maxScanRows,
        };
    }

    #endregion

    public ICommand ApplyRowOverridesCommand => new RelayCommand(
        async () =>
        {
            CsvImportFileItem? file = SelectedFile;
            if (file is null) return;
            // Re-scanning an already scanned file keeps the row overrides the user typed, because
            // seeding happens only on a first scan.
            await ScanFiles([file]);
        },
        () => SelectedFile?.IsRowsTabEnabled == true
            && SelectedFile.HasPendingRowOverrideChanges);

    #region Add files

    private void AddFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add CSV / TXT files",
            Filter = "CSV / TXT|*.csv;*.txt|All files|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog() != true) return;
        int filesCountBeforeAdd = Files.Count;
        foreach (string path in dialog.FileNames)
            AddFile(path);
        MaybeAutoScanSingleAdd(filesCountBeforeAdd);
    }

    /// <summary>
    /// Files added one at a time skip the scan button: they behave identically to clicking
    /// Scan on the just-added file and then opening its detail tab. Activated only when
    /// exactly one file landed from this Add action — selecting multiple files keeps the
    /// manual scan workflow.
    /// </summary>
    internal void MaybeAutoScanSingleAdd(int filesCountBeforeAdd)
    {
        // Counts what actually landed, not what was picked. Picking two files where one is already
        // listed still adds one file and auto-scans it.
        if (Files.Count != filesCountBeforeAdd + 1) return;

        // Clear any carry-over group-by state from a prior file. Without this, the
        // group-by field can still reference a column that doesn't exist on the new file.
        OutputGeometryKind = OutputGeometryKind.Points;
        GeometryGroupByField = null;

        CsvImportFileItem newFile = Files[^1];
        SelectedFile = newFile;
        // Fire-and-forget. If a scan is already running, the re-entry guard in ScanFiles drops
        // this one.
        _ = AutoScanAndFocusAsync(newFile);
    }

    private async Task AutoScanAndFocusAsync(CsvImportFileItem file)
    {
        await ScanFiles([file]);
        // A cancelled or failed scan leaves the selected tab as it was.
        if (file.State != CsvFileState.Scanned) return;
        SelectedTabIndex = file.Anomalies.Count > 0 ? 5 : 0;
    }

    public void AddFile(string path)
    {
        // .las files are refused by extension, case-insensitively.
        if (Path.GetExtension(path).Equals(".las", StringComparison.OrdinalIgnoreCase))
        {
            _ = MessageBox.Show(
                "LAS files are handled by the LAS Import tool. Add CSV or TXT files here.",
                "CSV Import", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        foreach (CsvImportFileItem existing in Files)
        {
            // Duplicates are matched by full path, case-insensitively, and dropped silently.
            if (string.Equals(existing.Path, path, StringComparison.OrdinalIgnoreCase)) return;
        }
        Files.Add(new CsvImportFileItem(path));
    }

    private void RemoveSelected()
    {
        if (SelectedFile is not null) _ = Files.Remove(SelectedFile);
    }

    private void ClearAll() => Files.Clear();

    #endregion

    #region Static factories

    internal static CsvScannerPaneViewModel Create(MapView mapView)
    {
        var view = new CIMGenericView
        {
            ViewType = _viewPaneID,
            ViewProperties = new Dictionary<string, object>
            {
                { "MAPURI", mapView.Map.URI }
            }
        };

        // Both Create and the view use this ID, so it must match the pane registered for the
        // add-in. MAPURI travels in the view properties and is read back in InitializeAsync.
        return FrameworkApplication.Panes.Create(_viewPaneID, [view]) as CsvScannerPaneViewModel;
    }

    #endregion

    public CsvScannerPaneViewModel(CIMView view) : base(view)
    {
        _dockUnderMapView = true;

        // Paired with the Unsubscribe in UninitializeAsync.
        MapPropertyChangedEvent.Subscribe(OnMapPropertyChanged, false);

        Files.CollectionChanged += OnFilesCollectionChanged;
    }

    private void OnFilesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (object? item in e.OldItems)
                ((CsvImportFileItem)item!).PropertyChanged -= OnFileItemPropertyChanged;
        }

        if (e.NewItems is not null)
        {
            foreach (object? item in e.NewItems)
                ((CsvImportFileItem)item!).PropertyChanged += OnFileItemPropertyChanged;
        }

        RefreshLiveImportState();
    }

    private void OnFileItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Bulk-set via the header checkbox (AllImportFilesChecked) shouldn't re-run the Import
        // readiness check per row; one bulk-settle refresh happens at the end instead.
        if (_bulkSettingAllChecked)
            return;
        // Live re-evaluate CanImport when anything Import readiness cares about changes.
        switch (e.PropertyName)
        {
            // Properties not listed here don't affect import readiness and skip the refresh.
            case nameof(CsvImportFileItem.IsCheckedForImport):
            case nameof(CsvImportFileItem.State):
            case nameof(CsvImportFileItem.IsXAssigned):
            case nameof(CsvImportFileItem.IsYAssigned):
            case nameof(CsvImportFileItem.IsZAssigned):
            case nameof(CsvImportFileItem.HasZOnlyGeometry):
            case nameof(CsvImportFileItem.FixedXText):
            case nameof(CsvImportFileItem.FixedYText):
            case nameof(CsvImportFileItem.FixedZText):
            case nameof(CsvImportFileItem.SelectedXCoordinate):
            case nameof(CsvImportFileItem.SelectedYCoordinate):
            case nameof(CsvImportFileItem.SelectedZCoordinate):
                RefreshLiveImportState();
                break;
        }
    }

    public override CIMView ViewState
    {
        get
        {
            // InstanceID is stamped on every read, so the saved view state names this pane
            // instance.
            _cimView.InstanceID = (int)InstanceID;
            return _cimView;
        }
    }

    protected override async Task InitializeAsync()
    {
        IDictionary<string, object>? properties = ((CIMGenericView)_cimView).ViewProperties;
        if (properties is not null &&
            properties.TryGetValue("MAPURI", out object? value) &&
            value is string mapURI)
        {
            // The map is bound before base initialization runs.
            await SetMapURI(mapURI);
        }
        await base.InitializeAsync();
    }

    protected override Task UninitializeAsync()
    {
        MapPropertyChangedEvent.Unsubscribe(OnMapPropertyChanged);
        return base.UninitializeAsync();
    }

    private void OnMapPropertyChanged(MapPropertyChangedEventArgs args)
    {
        UpdateCaption(args.Maps[0].Name);
    }

    private void UpdateCaption(string mapName)
    {
        Caption = $"CSV Import : {mapName}";
    }

    /// <summary>
    /// Pipeline for the Scan, Scan All, Apply and auto-scan paths: reads bytes and runs the
    /// scanner off the UI thread, populates the file's columns/anomalies on the UI thread,
    /// builds a scoped cancellation token, paints status strings throughout, catches
    /// <see cref="OperationCanceledException"/> for a clean Added-state revert, and
    /// wraps the final <see cref="CommandManager.InvalidateRequerySuggested"/> in a
    /// finally-block for reliable Import button recovery.
    /// </summary>
    private async Task ScanFiles(IReadOnlyList<CsvImportFileItem> targets)
    {
        if (targets.Count == 0) return;
        // Re-entry guard: a second scan tick while one is already in flight would
        // overwrite _scanCts + stomp the first run's IsScanInFlight=false in its
        // finally block.
        if (_scanCts is not null) return;
        // A non-null _scanCts doubles as the in-flight marker. The finally block disposes and
        // clears it, which re-opens ScanFiles and turns CancelScanCommand into a no-op.
        _scanCts = new CancellationTokenSource();
        CancellationToken ct = _scanCts.Token;
        IsScanInFlight = true;
        CurrentScanStatus = string.Empty;
        var progress = new Progress<ScanProgress>(p => CurrentScanStatus = FormatScanStatus(p));
        try
        {
            foreach (CsvImportFileItem? f in targets)
            {
                if (f is null) continue;
                // Cancellation is also checked between files. Files after the cancelled one keep
                // whatever state they had.
                if (ct.IsCancellationRequested) break;
                // Captured before the new result is stored on the file. Once it is stored,
                // ScanResult is never null again, so reading it later would make every scan look
                // like a re-scan.
                bool firstScan = f.ScanResult is null;
                f.State = CsvFileState.Scanning;
                try
                {
                    byte[] bytes = await Task.Run(() => System.IO.File.ReadAllBytes(f.Path), ct);
                    // BuildScanOptionsForFile also reads ScanResult to choose Auto or None for the
                    // header row, so it must run before this scan's result is assigned.
                    ScanOptions opts = BuildScanOptionsForFile(f);
                    ScanResult scan = await Task.Run(
                        () => Scanner.ScanCsv(bytes, opts, progress, ct),
                        ct);
                    string preview = await Task.Run(
                        () => DecodeRawTextPreview(bytes, scan.Encoding),
                        ct);

                    f.RawText = preview;
                    f.ScanResult = scan;
                    f.PopulateColumnsFromScan();
                    f.PopulateAnomaliesFromScan();
                    // Runs after PopulateColumnsFromScan because it looks for the column holding
                    // the Z role. Called earlier, it would see the columns as they were before
                    // this scan.
                    await ApplyAutoResolvedSettingsAsync(f, ct);

                    if (scan.Classification is not null)
                    {
                        f.RebuildRowCandidates(scan.PreambleRows, scan.Columns.Count);
                        // Seed the row override defaults only on the very first scan of a
                        // file (ScanResult was null going in), so a re-scan after Apply on
                        // the Rows tab doesn't clobber the values the user typed.
                        if (firstScan)
                        {
                            // Only an auto-detected header index seeds the skip count, one past
                            // the header: a header at index 2 seeds 3. With no header, the seed is
                            // null.
                            int? skipRowsSeed = scan.Classification.HeaderRowIndex switch
                            {
                                int hr => hr + 1,
                                _ => null,
                            };
                            f.SeedRowOverridesFromAuto(skipRowsSeed);
                        }
                        // For sampled scans the data window runs to the real line count
                        // (TotalRows) even though only a prefix of rows is in memory.
                        // Only refresh when the band is non-empty.
                        int detectedFirst = scan.Classification.FirstDataRowIndex + 1;
                        int detectedLast = scan.IsSampled
                            ? scan.TotalRows
                            : scan.Classification.LastDataRowIndex + 1;
                        if (detectedLast >= detectedFirst)
                            f.RefreshDataRowOverridesFromScan(detectedFirst, detectedLast);

                        int preambleStopSeed = scan.Classification.MetadataBlockEnd;
                        if (preambleStopSeed > 0)
                        {
                            // Preamble bounds the user already entered win. The scan only fills
                            // the gaps, starting at 1 and stopping at MetadataBlockEnd. A
                            // MetadataBlockEnd of zero leaves the range untouched.
                            int preambleStart = f.PreambleStartRow ?? 1;
                            int preambleStop = f.PreambleStopRow ?? preambleStopSeed;
                            f.RefreshPreambleRangeFromScan(preambleStart, preambleStop);
                        }
                    }

                    f.State = CsvFileState.Scanned;
                    // Log the completion and anomaly count so later sessions can triage.
                    int anomalyCount = scan?.Anomalies?.Count ?? 0;
                    if (anomalyCount > 0)
                        _logger.LogWarning($"CSV scan: {f.Name} — {scan!.TotalRows:N0} rows, {anomalyCount:N0} anomalies{(scan.IsSampled ? " (sampled)" : "")}");
                    else
                        _logger.LogInformation($"CSV scan: {f.Name} — {scan!.TotalRows:N0} rows, 0 anomalies{(scan.IsSampled ? " (sampled)" : "")}");
                }
                catch (OperationCanceledException)
                {
                    // A cancelled file returns to Added so Scan All picks it up again. The loop
                    // then stops, leaving later targets untouched.
                    f.State = CsvFileState.Added;
                    f.ScanErrorMessage = null;
                    _logger.LogInformation($"CSV scan cancelled by user: {f.Name}");
                    break;
                }
                catch (Exception ex)
                {
                    // A failed file keeps the message and becomes ScanFailed, which Scan All
                    // retries. The loop carries on with the next file.
                    f.ScanErrorMessage = ex.Message;
                    f.State = CsvFileState.ScanFailed;
                    _logger.LogError($"CSV scan failed: {f.Name} — {ex.Message}");
                }
            }
        }
        finally
        {
            // Runs on every exit path, including cancellation and the early break, so the scan
            // state and the buttons always recover.
            _scanCts.Dispose();
            _scanCts = null;
            IsScanInFlight = false;
            CurrentScanStatus = string.Empty;
            RefreshLiveImportState();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private static string DecodeRawTextPreview(byte[] bytes, Encoding encoding)
    {
        // Only the first 500,000 bytes are decoded for display; the scanner still received the
        // full buffer. A 2,000,000-byte file shows 500,000 bytes plus the note.
        int take = Math.Min(bytes.Length, RawTextPreviewByteCap);
        string text = encoding.GetString(bytes, 0, take);
        if (bytes.Length > take)
            text = text + "\n\n… (preview truncated to first " + RawTextPreviewByteCap.ToString("N0", CultureInfo.InvariantCulture) + " bytes — the full file was scanned)";
        return text;
    }

    /// <summary>
    /// Formats a <see cref="ScanProgress"/> frame into the short status string shown to
    /// the UI. Determinate frames get "Phase N / M" so the user can see the counter
    /// climb; indeterminate frames show just the phase name.
    /// </summary>
    private static string FormatScanStatus(ScanProgress p)
    {
        // Three shapes: "<phase> 1,200 / 5,000" for determinate frames, "<phase> 1,200" for a
        // count with no total, and the bare phase otherwise. Counts use the current culture.
        if (p.IsDeterminate)
            return $"{p.Phase} {p.Current:N0} / {p.Total:N0}";
        if (p.Current > 0)
            return $"{p.Phase} {p.Current:N0}";
        return p.Phase;
    }

    /// <summary>
    /// Mirror of <see cref="FormatScanStatus"/> for the import path, so the UI status line
    /// reads consistently across scan + import.
    /// </summary>
    private static string FormatImportStatus(ImportProgress p, string prefix)
    {
        // Uses the same three shapes, with a "name: " prefix in multi-file imports.
        if (p.TotalRows > 0)
            return $"{prefix}{p.Stage} {p.CurrentRow:N0} / {p.TotalRows:N0}";
        if (p.CurrentRow > 0)
            return $"{prefix}{p.Stage} {p.CurrentRow:N0}";
        return prefix + p.Stage;
    }
}
