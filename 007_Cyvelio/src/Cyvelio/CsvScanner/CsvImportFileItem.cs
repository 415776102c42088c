using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Windows.Input;
using ArcGIS.Desktop.Framework;
using Cyvelio.GroundModel.Core.CsvScanner;
using Cyvelio.GroundModel.Core.CsvScanner.Las;
using Cyvelio.GroundModel.Core.CsvScanner.Output;
using Cyvelio.Utils;

namespace Cyvelio.CsvScanner;

public sealed class CsvImportFileItem : INotifyPropertyChanged
{
    /// <summary>
    /// Sentinel combo values. Column choices are encoded as ColumnValuePrefix plus the column
    /// index, so all three kinds can share one string-valued combo.
    /// </summary>
    private const string ManualCoordinateValue = "__manual__";
    private const string NoneCoordinateValue = "__none__";
    private const string ManualMnemonicValue = "<Manual>";
    private const string ColumnValuePrefix = "column:";

    /// <summary>
    /// Upper bound on anomaly edit rows built per file; the remainder is reported through
    /// OmittedAnomalyCount.
    /// </summary>
    public const int AnomalyDisplayCap = 1000;

    private CsvFileState _state;
    private ScanResult? _scanResult;
    private string? _scanErrorMessage;
    private string? _rawText;
    private string? _formattedRawText;
    private string? _rawLineNumbers;
    private string? _rawColumnNumbers;
    private bool _showFormattedRaw;
    private bool _isCheckedForImport = true;
    private int? _headerRowIndex;
    private int? _unitRowIndex;
    private int? _firstDataRowOverride;
    private int? _lastDataRowOverride;
    private bool _hasPendingRowOverrideChanges;
    private UnitDimension _verticalDomain;
    private ZUnit _verticalUnit;
    private bool _flipZSign;
    private bool _isXAssigned;
    private bool _isYAssigned;
    private bool _isZAssigned;
    private string? _wellIdMnemonic;
    private string? _wellNameMnemonic;
    private string? _xMnemonic;
    private string? _yMnemonic;
    private string? _lasManualXText;
    private string? _lasManualYText;
    private string? _lasNullText;
    private string? _elevationMnemonic;
    private double _manualElevation;
    private string? _lasManualElevationText;
    private ElevationReference _elevationReference = ElevationReference.WellNameKeyLookup;
    private bool _referenceZToElevation;
    private string? _fixedXText;
    private string? _fixedYText;
    private string? _fixedZText;
    /// <summary>
    /// Set while this class itself is changing column roles.
    /// </summary>
    private bool _enforcingRoleUniqueness;
    private string _selectedXCoordinate = NoneCoordinateValue;
    private string _selectedYCoordinate = NoneCoordinateValue;
    private string _selectedZCoordinate = NoneCoordinateValue;
    private int _preambleKeyColumnIndex;
    /// <summary>
    /// The key defaults to the first column and the value to the second.
    /// </summary>
    private int? _preambleValueColumnIndex = 1;
    private int? _preambleStartRow;
    private int? _preambleStopRow;
    private string? _preambleKvSeparator;

    /// <summary>Entries for the Rows-tab Header / Unit row dropdowns.</summary>
    public ObservableCollection<RowCandidate> RowCandidates { get; } = [];

    public ObservableCollection<ColumnEditState> Columns { get; } = [];

    public ObservableCollection<AnomalyEditState> Anomalies { get; } = [];

    public List<UseForAllRule> UseForAllRules { get; } = [];

    public Dictionary<(int, int), AnomalyAction> CellOverrides { get; } = [];

    public Dictionary<(int, int), string> InsertedValues { get; } = [];

    public CsvImportFileItem(string path)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        // Decided once from the extension, case-insensitively, so ".LAS" also counts.
        IsLas = path.EndsWith(".las", StringComparison.OrdinalIgnoreCase);
    }

    public string Path { get; }

    public string Name { get; }

    public bool IsLas { get; }

    /// <summary>
    /// Row overrides apply only to CSV files.
    /// </summary>
    public bool IsRowsTabEnabled => !IsLas;

    public bool IsCheckedForImport
    {
        get => _isCheckedForImport;
        set
        {
            _isCheckedForImport = value;
            OnPropertyChanged();
        }
    }

    public CsvFileState State
    {
        get => _state;
        set
        {
            _state = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StateDisplay));
        }
    }

    /// <summary>
    /// States not listed here show the enum name.
    /// </summary>
    public string StateDisplay => _state switch
    {
        CsvFileState.Added => "Not scanned",
        CsvFileState.Scanning => "Scanning…",
        CsvFileState.Scanned => "Scanned",
        CsvFileState.ScanFailed => "Scan failed",
        CsvFileState.Importing => "Importing…",
        CsvFileState.Imported => "Imported",
        CsvFileState.ImportFailed => "Import failed",
        CsvFileState.SkippedCollision => "Skipped (collision)",
        _ => _state.ToString(),
    };

    public ScanResult? ScanResult
    {
        get => _scanResult;
        set
        {
            _scanResult = value;
            _formattedRawText = null;  // nudge lazy-compute
            // Line numbers are kept because they depend only on _rawText. The formatted text and
            // column ruler depend on the scan's delimiter, so they are rebuilt lazily.
            _rawColumnNumbers = null;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DisplayedRawText));
            OnPropertyChanged(nameof(DisplayedRawLineNumbers));
            OnPropertyChanged(nameof(DisplayedRawColumnNumbers));

            // Clamp Preamble column indices when the column count changes.
            int? headerIdx = value?.Classification?.HeaderRowIndex;
            // Only rows above the detected header feed the clamp; with no header all preamble rows
            // count. Start/Stop clipping is not applied here.
            IReadOnlyList<IReadOnlyList<string>> rows = value is null
                ? []
                : headerIdx is { } h ? value.PreambleRows.Take(h).ToList() : value.PreambleRows;
            if (rows.Count > 0)
            {
                int maxCols = rows.Max(r => r.Count);
                if (_preambleKeyColumnIndex >= maxCols)
                    _preambleKeyColumnIndex = 0;
                // A value column past the new width falls back to column 1, or to "(none)" when
                // fewer than two columns remain. Example: value 3 with a widest row of 2 cells
                // becomes 1; with 1 cell it becomes null. When there are no rows, neither index is
                // touched.
                if (_preambleValueColumnIndex is { } vc && vc >= maxCols)
                    _preambleValueColumnIndex = maxCols < 2 ? null : 1;
            }
            OnPropertyChanged(nameof(IsPreambleTabEnabled));
            OnPropertyChanged(nameof(PreambleKeyColumnIndex));
            OnPropertyChanged(nameof(PreambleValueColumnIndex));
            OnPropertyChanged(nameof(PreambleKeyColumnOptions));
            OnPropertyChanged(nameof(PreambleValueColumnOptions));
            OnPropertyChanged(nameof(PreambleTablePreview));
            OnPropertyChanged(nameof(PreambleRowsView));

            OnPropertyChanged(nameof(IsSampled));
            OnPropertyChanged(nameof(IsNotSampled));
            OnPropertyChanged(nameof(OmittedRowCount));
            OnPropertyChanged(nameof(SampledBadge));
            OnPropertyChanged(nameof(SampledBannerText));
            OnPropertyChanged(nameof(WellMnemonicItems));
            OnPropertyChanged(nameof(WellNamePickerItems));
            OnPropertyChanged(nameof(CoordinatePickerItems));
            OnPropertyChanged(nameof(ElevationMnemonicItems));
            OnPropertyChanged(nameof(IsGenericElevWarning));
            OnPropertyChanged(nameof(HasWellSection));

            // ARGIS3-137: The Parse tab's "Null value" text box follows the scanned LAS header NULL,
            // but the operator can still edit the binding to override. Refresh on each new scan.
            LasNullText = value?.NullMarker ?? "";
        }
    }

    /// <summary>True when this file is in sampled mode (the full row stream never materialized).</summary>
    public bool IsSampled => _scanResult?.IsSampled ?? false;

    /// <summary>
    /// True when this file is NOT in sampled mode. Drives the inverse banner/badge visibility.
    /// </summary>
    public bool IsNotSampled => !IsSampled;

    /// <summary>Number of data rows the sampling pass omitted. Zero when not in sampled mode.</summary>
    public int OmittedRowCount => _scanResult?.OmittedRowCount ?? 0;

    /// <summary>
    /// Short badge text shown next to the file name in the file list. Empty when not in sampled
    /// mode so the operator sees a normal list.
    /// </summary>
    public string SampledBadge => IsSampled ? "(Sampled)" : string.Empty;

    /// <summary>
    /// Long-form banner shown at the top of the Rows tab when in sampled mode. Explains why
    /// per-cell editing is limited and what the operator should do next.
    /// </summary>
    public string SampledBannerText => IsSampled
        ? $"Sampled mode: schema decided from the first 200 + last 50 of {_scanResult?.TotalRows ?? 0:N0} data rows. " +
          "Per-cell anomaly fixes aren't shown here; rows that fail to import will appear in the post-import summary dialog."
        : string.Empty;

    public string? ScanErrorMessage
    {
        get => _scanErrorMessage;
        set
        {
            _scanErrorMessage = value;
            OnPropertyChanged();
        }
    }

    public string? RawText
    {
        get => _rawText;
        set
        {
            _rawText = value;
            _formattedRawText = null;
            _rawLineNumbers = null;
            _rawColumnNumbers = null;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DisplayedRawText));
            OnPropertyChanged(nameof(DisplayedRawLineNumbers));
            OnPropertyChanged(nameof(DisplayedRawColumnNumbers));
        }
    }

    public bool ShowFormattedRaw
    {
        get => _showFormattedRaw;
        set
        {
            if (_showFormattedRaw == value) return;
            _showFormattedRaw = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DisplayedRawText));
            OnPropertyChanged(nameof(DisplayedRawLineNumbers));
            OnPropertyChanged(nameof(DisplayedRawColumnNumbers));
            OnPropertyChanged(nameof(FormatButtonText));
        }
    }

    /// <summary>
    /// When the aligner returns null (empty raw text), the raw text is shown instead, and the null
    /// result is recomputed on each read.
    /// </summary>
    public string DisplayedRawText =>
        _showFormattedRaw
            ? (_formattedRawText ??= ComputeFormattedRawText()) ?? _rawText ?? string.Empty
            : _rawText ?? string.Empty;

    /// <summary>
    /// Drives the Format button label in the Raw tab. Reads "Show raw" when the formatted view is
    /// active (the click will switch back to _rawText) and "Show formatted" when raw text is showing.
    /// </summary>
    public string FormatButtonText => _showFormattedRaw ? "Show raw" : "Show formatted";

    /// <summary>
    /// Line numbers are shown only in the formatted view.
    /// </summary>
    public string DisplayedRawLineNumbers =>
        !_showFormattedRaw
            ? string.Empty
            : string.IsNullOrEmpty(_rawText)
                ? string.Empty
                : (_rawLineNumbers ??= ComputeRawLineNumbers(_rawText));

    public string DisplayedRawColumnNumbers =>
        // ARGIS3-151: column header belongs to the formatted (aligned) view only - raw view has
        // no column-to-character relationship, so a numbered ruler above it would be misleading.
        // Empty string hides the header.
        !_showFormattedRaw
            ? string.Empty
            : string.IsNullOrEmpty(_rawText)
                ? string.Empty
                : (_rawColumnNumbers ??= ComputeRawColumnNumbers());

    private string? ComputeFormattedRawText()
    {
        if (string.IsNullOrEmpty(_rawText)) return null;
        // With no scan result the comma is used as the delimiter.
        char delimiter = _scanResult?.Delimiter ?? ',';
        return RawTextColumnAligner.Align(_rawText, delimiter);
    }

    private string ComputeRawColumnNumbers()
    {
        char delimiter = _scanResult?.Delimiter ?? ',';
        return RawTextColumnAligner.BuildColumnNumberHeader(_rawText, delimiter);
    }

    /// <summary>
    /// One line per '\n' plus one, so a trailing newline adds a final empty line. Example: "a\nb\n"
    /// gives "1\n2\n3".
    /// </summary>
    private static string ComputeRawLineNumbers(string rawText)
    {
        int lineCount = 1;
        foreach (var ch in rawText)
            if (ch == '\n') lineCount++;
        return string.Join("\n", Enumerable.Range(1, lineCount));
    }

    /// <summary>
    /// Enabled only while raw text is loaded.
    /// </summary>
    public ICommand ToggleFormatCommand => new RelayCommand(
        execute: () => ShowFormattedRaw = !ShowFormattedRaw,
        canExecute: () => !string.IsNullOrEmpty(_rawText));

    private string _commentPrefix = "#";

    /// <summary>"#" or "@". Drives the comment strip at re-parse.</summary>
    public string CommentPrefix
    {
        get => _commentPrefix;
        set
        {
            if (_commentPrefix == value) return;
            _commentPrefix = value;
            OnPropertyChanged();
            // Only marks the change as pending; the comment strip applies at the next re-parse.
            HasPendingRowOverrideChanges = true;
        }
    }

    /// <summary>ARGIS3-98: header row index from the dropdown, or null for "(none)".</summary>
    public int? HeaderRowIndex
    {
        get => _headerRowIndex;
        set
        {
            // Re-selecting the same row does not mark a pending change.
            if (_headerRowIndex == value) return;
            _headerRowIndex = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsUnitRowComboEnabled));
            // Clearing the header also clears the unit row (the unit row only makes sense paired
            // with a header row, and re-parse demotes it to data when the header goes away).
            if (!value.HasValue && _unitRowIndex.HasValue)
            {
                _unitRowIndex = null;
                OnPropertyChanged(nameof(UnitRowIndex));
            }
            HasPendingRowOverrideChanges = true;
        }
    }

    /// <summary>ARGIS3-98: unit row index, or null when not flagged. Requires HeaderRowIndex != null.</summary>
    public int? UnitRowIndex
    {
        get => _unitRowIndex;
        set
        {
            if (_unitRowIndex == value) return;
            _unitRowIndex = value;
            OnPropertyChanged();
            HasPendingRowOverrideChanges = true;
        }
    }

    /// <summary>ARGIS3-104: 1-indexed first-data-row override from the Rows tab spinner.</summary>
    public int? FirstDataRowOverride
    {
        get => _firstDataRowOverride;
        set
        {
            if (_firstDataRowOverride == value) return;
            _firstDataRowOverride = value;
            OnPropertyChanged();
            HasPendingRowOverrideChanges = true;
        }
    }

    /// <summary>ARGIS3-104: 1-indexed last-data-row override from the Rows tab spinner.</summary>
    public int? LastDataRowOverride
    {
        get => _lastDataRowOverride;
        set
        {
            if (_lastDataRowOverride == value) return;
            _lastDataRowOverride = value;
            OnPropertyChanged();
            HasPendingRowOverrideChanges = true;
        }
    }

    /// <summary>
    /// True when the operator has a pending Rows-tab change (comment prefix toggle, header pick,
    /// row-range spinner nudge) that hasn't been applied via Re-parse yet. Drives the Rows-tab
    /// "pending changes" banner instead of the old auto-reparse-on-change behavior, so the
    /// operator gets explicit confirmation before the grid is replaced.
    /// </summary>
    public bool HasPendingRowOverrideChanges
    {
        get => _hasPendingRowOverrideChanges;
        set
        {
            if (_hasPendingRowOverrideChanges == value) return;
            _hasPendingRowOverrideChanges = value;
            OnPropertyChanged();
            // Prompts WPF to re-query CanExecute so commands that depend on the pending flag
            // refresh.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// True when the unit-row combo should be enabled. Requires a header row to be selected -
    /// a unit row without a header is meaningless (the data-row test would still demote it on
    /// next re-parse since no header rows above can match its shape).
    /// </summary>
    public bool IsUnitRowComboEnabled => _headerRowIndex != null;

    /// <summary>
    /// ARGIS3-96: rebuild <see cref="RowCandidates"/> from the data-signature filter at scan time.
    /// Always includes a "(none)" entry first, followed by every row whose cell count equals
    /// <paramref name="dataSignatureWidth"/>. Re-runnable so a custom comment prefix change can
    /// rebuild the list.
    /// </summary>
    public void RebuildRowCandidates(
        IReadOnlyList<IReadOnlyList<string>> tokenizedRowsAbove,
        int dataSignatureWidth)
    {
        // Preserve current selections across the rebuild - if the operator already picked a row,
        // we want to keep that selection visible after the candidate list refreshes.
        // HeaderRowIndex+UnitRowIndex are restored from the local copies.
        int? currentHeader = _headerRowIndex;
        int? currentUnit = _unitRowIndex;

        RowCandidates.Clear();
        RowCandidates.Add(new RowCandidate(null, "(none)"));

        for (int i = 0; i < tokenizedRowsAbove.Count; i++)
        {
            var row = tokenizedRowsAbove[i];
            // Only rows whose cell count equals dataSignatureWidth can be a header or unit row.
            // The loop index is 0-based and the stored index is 1-based, so the third row is
            // listed as "Row 3".
            if (row.Count != dataSignatureWidth) continue;

            int oneIndexed = i + 1;
            string preview = $"Row {oneIndexed}: {Truncate(string.Join(", ", row), 80)}";
            RowCandidates.Add(new RowCandidate(oneIndexed, preview));
        }

        // Re-apply existing selections. The header row's RowCandidate still exists in the
        // rebuilt list as long as its 1-indexed value hasn't gone away.
        _headerRowIndex = currentHeader;
        _unitRowIndex = currentUnit;
        OnPropertyChanged(nameof(HeaderRowIndex));
        OnPropertyChanged(nameof(UnitRowIndex));
        OnPropertyChanged(nameof(IsUnitRowComboEnabled));
    }

    /// <summary>
    /// ARGIS3-98: after a fresh scan, set the dropdowns to the auto-detected values. Called by
    /// <see cref="SelectedFilesParseVM"/> after <see cref="RowCandidates"/> has been built from the
    /// tokenized rows. <paramref name="autoDetectedHeaderRow"/> is null when the engine's
    /// classifier found no header (e.g. file is data-only).
    /// </summary>
    public void SeedRowOverridesFromAuto(int? autoDetectedHeaderRow)
    {
        // Written through the fields so seeding does not count as an operator change. The pending
        // flag is cleared explicitly afterwards.
        _headerRowIndex = autoDetectedHeaderRow;
        _unitRowIndex = null;  // Auto-detection never picks a unit row; that's always operator-picked.
        OnPropertyChanged(nameof(HeaderRowIndex));
        OnPropertyChanged(nameof(UnitRowIndex));
        OnPropertyChanged(nameof(IsUnitRowComboEnabled));
        HasPendingRowOverrideChanges = false;
    }

    /// <summary>
    /// ARGIS3-104: refresh Preamble Start/Stop to match the post-re-parse rule (set to the
    /// detected header's row-range when one is known; to this file's row-range when no header
    /// is detected → no preamble rows). Called after re-parse via SetScanResult.
    /// </summary>
    public void RefreshPreambleRangeFromScan(int startRow, int stopRow)
    {
        // Raises notifications only for values that changed and leaves the pending flag alone,
        // unlike the data-row refresh below.
        bool startChanged = _preambleStartRow != startRow;
        bool stopChanged = _preambleStopRow != stopRow;
        _preambleStartRow = startRow;
        _preambleStopRow = stopRow;
        if (startChanged) OnPropertyChanged(nameof(PreambleStartRow));
        if (stopChanged) OnPropertyChanged(nameof(PreambleStopRow));
    }

    /// <summary>
    /// ARGIS3-104: refresh the Rows tab's data-row spinner ranges after a re-parse. Two things
    /// change with the new comment prefix / header / unit row settings:
    /// <list type="bullet">
    ///   <item><description>
    ///     The auto-detection defaults move: when no header is picked, the first data row defaults
    ///     to the first non-preamble row in the file, which shifts when preamble rows are added or
    ///     reclassified as comments.
    ///   </description></item>
    ///   <item><description>
    ///     The operator just explicitly applied their values via re-parse, so the "pending
    ///     changes" banner should hide.
    ///   </description></item>
    /// </list>
    /// </summary>
    public void RefreshDataRowOverridesFromScan(int firstDataRowOneIndexed, int lastDataRowOneIndexed)
    {
        bool firstChanged = _firstDataRowOverride != firstDataRowOneIndexed;
        bool lastChanged = _lastDataRowOverride != lastDataRowOneIndexed;
        _firstDataRowOverride = firstDataRowOneIndexed;
        _lastDataRowOverride = lastDataRowOneIndexed;
        if (firstChanged) OnPropertyChanged(nameof(FirstDataRowOverride));
        if (lastChanged) OnPropertyChanged(nameof(LastDataRowOverride));
        HasPendingRowOverrideChanges = false;
    }

    /// <summary>
    /// max must be at least 1. Example: a 100-character string with max 80 becomes its first 79
    /// characters plus "…", 80 in total.
    /// </summary>
    private static string Truncate(string s, int max)
        => s.Length <= max ? s : s[..(max - 1)] + "…";

    public UnitDimension VerticalDomain
    {
        get => _verticalDomain;
        set
        {
            _verticalDomain = value;
            OnPropertyChanged();
        }
    }

    public ZUnit VerticalUnit
    {
        get => _verticalUnit;
        set
        {
            _verticalUnit = value;
            OnPropertyChanged();
            // Unset leaves the current domain as it is; any other unit sets the domain to match.
            if (value != ZUnit.Unset)
                VerticalDomain = value.ToDomain();
        }
    }

    public bool FlipZSign
    {
        get => _flipZSign;
        set
        {
            _flipZSign = value;
            OnPropertyChanged();
        }
    }

    public bool IsXAssigned
    {
        get => _isXAssigned;
        private set
        {
            _isXAssigned = value;
            OnPropertyChanged();
        }
    }

    public bool IsYAssigned
    {
        get => _isYAssigned;
        private set
        {
            _isYAssigned = value;
            OnPropertyChanged();
        }
    }

    public bool IsZAssigned
    {
        get => _isZAssigned;
        private set
        {
            _isZAssigned = value;
            OnPropertyChanged();
        }
    }

    /// <summary>True when X and Y are unassigned but Z is set - the file produces a Z-only (MultiPoint) output.</summary>
    public bool HasZOnlyGeometry
    {
        get
        {
            int? x = Columns.FirstOrDefault(c => c.Role == ColumnRole.X)?.Index;
            int? y = Columns.FirstOrDefault(c => c.Role == ColumnRole.Y)?.Index;
            int? z = Columns.FirstOrDefault(c => c.Role == ColumnRole.Z)?.Index;
            var kind = new ColumnRoleAssignment(x, y, z).Kind;
            return kind == GeometryKind.ZOnly;
        }
    }

    // LAS well-ID mnemonic pickers (ARGIS3-137)

    public string? WellIdMnemonic
    {
        get => _wellIdMnemonic;
        set { _wellIdMnemonic = value; OnPropertyChanged(); }
    }

    public string? WellNameMnemonic
    {
        get => _wellNameMnemonic;
        set { _wellNameMnemonic = value; OnPropertyChanged(); }
    }

    // LAS X/Y mnemonic pickers

    public string? XMnemonic
    {
        get => _xMnemonic;
        set { _xMnemonic = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsLasManualXSelected)); }
    }

    public string? YMnemonic
    {
        get => _yMnemonic;
        set { _yMnemonic = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsLasManualYSelected)); }
    }

    public string? LasManualXText
    {
        get => _lasManualXText;
        set { _lasManualXText = value; OnPropertyChanged(); }
    }

    public string? LasManualYText
    {
        get => _lasManualYText;
        set { _lasManualYText = value; OnPropertyChanged(); }
    }

    /// <summary>Per-file null/nodata marker for LAS. Defaults to the LAS header NULL value; editable for override.</summary>
    public string? LasNullText
    {
        get => _lasNullText;
        set { _lasNullText = value; OnPropertyChanged(); }
    }

    public bool IsLasManualXSelected => XMnemonic == ManualMnemonicValue;

    public bool IsLasManualYSelected => YMnemonic == ManualMnemonicValue;

    // ELEV picker + manual options

    public string? ElevationMnemonic
    {
        get => _elevationMnemonic;
        set { _elevationMnemonic = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsGenericElevWarning)); OnPropertyChanged(nameof(IsLasManualElevationSelected)); }
    }

    public double ManualElevation
    {
        get => _manualElevation;
        set { _manualElevation = value; OnPropertyChanged(); }
    }

    public string? LasManualElevationText
    {
        get => _lasManualElevationText;
        set { _lasManualElevationText = value; OnPropertyChanged(); }
    }

    public bool IsLasManualElevationSelected => ElevationMnemonic == ManualMnemonicValue;

    public ElevationReference ElevationReference
    {
        get => _elevationReference;
        set { _elevationReference = value; OnPropertyChanged(); }
    }

    public bool ReferenceZToElevation
    {
        get => _referenceZToElevation;
        set { _referenceZToElevation = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Parse-tab dropdown source for both Well ID and Well Name. Mnemonics + Well Section
    /// descriptions from the scan-time metadata block (ARGIS3-137).
    /// </summary>
    public IReadOnlyList<MnemonicPickerItem> WellMnemonicItems =>
        WellInfoPickerHelper.GetWellMnemonicItems(_scanResult?.MetadataBlock);

    /// <summary>
    /// ARGIS3-153: Well Name candidates built from the scan-time metadata block.
    /// </summary>
    public IReadOnlyList<MnemonicPickerItem> WellNamePickerItems =>
        WellInfoPickerHelper.GetWellNamePickerItems(_scanResult?.MetadataBlock);

    public IReadOnlyList<MnemonicPickerItem> CoordinatePickerItems =>
        WellInfoPickerHelper.GetCoordinatePickerItems(_scanResult?.MetadataBlock);

    public IReadOnlyList<MnemonicPickerItem> ElevationMnemonicItems =>
        WellInfoPickerHelper.GetElevationMnemonicItems(_scanResult?.LasMetadataEntries ?? []);

    public bool IsGenericElevWarning =>
        WellInfoPickerHelper.IsGenericElev(ElevationMnemonic, _scanResult?.LasMetadataEntries ?? []);

    public bool HasWellSection =>
        _scanResult?.MetadataBlock is { Count: > 0 };

    public string SelectedXCoordinate
    {
        get => _selectedXCoordinate;
        set
        {
            if (_selectedXCoordinate == value) return;
            _selectedXCoordinate = value;
            // The order matters: the picked column is first taken away from Y and Z, then Y may be
            // auto-paired, and only then are column roles rebuilt from all three selections.
            ClearDuplicateCoordinateSelections(value, ColumnRole.X);
            TryAutoPairYAfterX();
            ApplyCoordinateRoleSelections();
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsManualXSelected));
        }
    }

    public string SelectedYCoordinate
    {
        get => _selectedYCoordinate;
        set
        {
            if (_selectedYCoordinate == value) return;
            _selectedYCoordinate = value;
            ClearDuplicateCoordinateSelections(value, ColumnRole.Y);
            ApplyCoordinateRoleSelections();
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsManualYSelected));
        }
    }

    public string SelectedZCoordinate
    {
        get => _selectedZCoordinate;
        set
        {
            if (_selectedZCoordinate == value) return;
            _selectedZCoordinate = value;
            ClearDuplicateCoordinateSelections(value, ColumnRole.Z);
            ApplyCoordinateRoleSelections();
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsManualZSelected));
        }
    }

    public string? FixedXText
    {
        get => _fixedXText;
        set
        {
            if (_fixedXText == value) return;
            _fixedXText = value;
            OnPropertyChanged();
        }
    }

    public string? FixedYText
    {
        get => _fixedYText;
        set
        {
            if (_fixedYText == value) return;
            _fixedYText = value;
            OnPropertyChanged();
        }
    }

    public string? FixedZText
    {
        get => _fixedZText;
        set
        {
            if (_fixedZText == value) return;
            _fixedZText = value;
            OnPropertyChanged();
        }
    }

    public bool IsManualXSelected => SelectedXCoordinate == ManualCoordinateValue;

    public bool IsManualYSelected => SelectedYCoordinate == ManualCoordinateValue;

    public bool IsManualZSelected => SelectedZCoordinate == ManualCoordinateValue;

    /// <summary>
    /// X and Y have no None option, while Z does. Manual is always offered, and only integer and
    /// floating-point columns are listed.
    /// </summary>
    public IReadOnlyList<CoordinateColumnOption> CoordinateOptions => NumericColumnOptions(includeNone: false);

    public IReadOnlyList<CoordinateColumnOption> ZCoordinateOptions => NumericColumnOptions(includeNone: true);

    private IReadOnlyList<CoordinateColumnOption> NumericColumnOptions(bool includeNone)
    {
        var options = new List<CoordinateColumnOption>();
        if (includeNone)
            options.Add(new CoordinateColumnOption(NoneCoordinateValue, "None"));
        options.Add(new CoordinateColumnOption(ManualCoordinateValue, "Manual"));
        options.AddRange(
            Columns
                .Where(c => c.Type is
                    InferredType.Int32 or
                    InferredType.Int64 or
                    InferredType.Double)
                .Select(c => new CoordinateColumnOption(ColumnValue(c.Index), c.RawHeader)));

        return options;
    }

    private void OnColumnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A type change can push a selected column out of the numeric set, so selections are
        // re-validated and both option lists re-raised. This branch runs before the re-entrance
        // guard, so it also fires during a role rebuild.
        if (e.PropertyName == nameof(ColumnEditState.Type))
        {
            EnsureCoordinateSelectionsAreNumeric();
            NotifyCoordinateOptionPropertiesChanged();
            return;
        }

        if (e.PropertyName != nameof(ColumnEditState.Role)) return;
        // Setting other.Role below raises PropertyChanged on that column and re-enters this
        // handler; the flag stops that nested call and any call made during
        // ApplyCoordinateRoleSelections.
        if (_enforcingRoleUniqueness) return;
        if (sender is not ColumnEditState changed) return;

        // Enforce uniqueness inline so the standard ComboBox.SelectedItem path (no custom
        // event wiring) keeps the UI consistent: the column the operator picked stays, and
        // every other column that previously owned that role gets reset to None.
        _enforcingRoleUniqueness = true;
        try
        {
            if (changed.Role != ColumnRole.None)
            {
                foreach (var other in Columns)
                {
                    if (other != changed && other.Role == changed.Role)
                        other.Role = ColumnRole.None;
                }
            }
            RefreshCoordinateAssignmentState();
        }
        finally
        {
            _enforcingRoleUniqueness = false;
        }
    }

    public void PopulateColumnsFromScan()
    {
        // Unsubscribe from the old column states before Clear so they cannot raise role or type
        // events into this item.
        foreach (var col in Columns)
            col.PropertyChanged -= OnColumnPropertyChanged;

        Columns.Clear();
        if (ScanResult is null)
        {
            // Assigning through the setters also clears column roles, since the column list is
            // empty.
            SelectedXCoordinate = NoneCoordinateValue;
            SelectedYCoordinate = NoneCoordinateValue;
            SelectedZCoordinate = NoneCoordinateValue;
            RefreshCoordinateAssignmentState();
            NotifyCoordinateOptionPropertiesChanged();
            return;
        }

        foreach (var col in ScanResult.Columns)
            Columns.Add(new ColumnEditState(col));

        foreach (var col in Columns)
            col.PropertyChanged += OnColumnPropertyChanged;
        NotifyCoordinateOptionPropertiesChanged();

        var headers = ScanResult.Columns.Select(c => c.RawHeader).ToList();

        if (IsLas)
        {
            var lasSuggestion = LasColumnRoleSuggester.Suggest(headers);

            // LAS files have no separate X/Y columns, so the Z suggestion handles the role.
            SelectedXCoordinate = NoneCoordinateValue;
            SelectedYCoordinate = NoneCoordinateValue;
            // A suggestion at or past the column count is treated as no suggestion, as are the X
            // and Y suggestions below.
            SelectedZCoordinate = lasSuggestion.ZIndex is null || lasSuggestion.ZIndex.Value >= Columns.Count
                ? NoneCoordinateValue
                : ColumnValue(lasSuggestion.ZIndex.Value);

            ApplyCoordinateRoleSelections();
            return;
        }

        bool headerDetected = ScanResult.Classification?.HeaderRowIndex is not null;
        // Without a header row there are no header names to match, so every coordinate falls back
        // to None.
        if (!headerDetected)
        {
            SelectedXCoordinate = NoneCoordinateValue;
            SelectedYCoordinate = NoneCoordinateValue;
            SelectedZCoordinate = NoneCoordinateValue;
            RefreshCoordinateAssignmentState();
            return;
        }

        var suggestion = XYColumnSuggester.Suggest(headers);

        SelectedXCoordinate = suggestion.XIndex is null || suggestion.XIndex.Value >= Columns.Count
            ? NoneCoordinateValue
            : ColumnValue(suggestion.XIndex.Value);
        SelectedYCoordinate = suggestion.YIndex is null || suggestion.YIndex.Value >= Columns.Count
            ? NoneCoordinateValue
            : ColumnValue(suggestion.YIndex.Value);
        SelectedZCoordinate = suggestion.ZIndex is null || suggestion.ZIndex.Value >= Columns.Count
            ? NoneCoordinateValue
            : ColumnValue(suggestion.ZIndex.Value);

        // Suggestions are made from header names alone and may point at non-numeric columns; those
        // are reset to None before roles are applied.
        EnsureCoordinateSelectionsAreNumeric();
        ApplyCoordinateRoleSelections();
    }

    private void RefreshCoordinateAssignmentState()
    {
        IsXAssigned = Columns.Any(c => c.Role == ColumnRole.X);
        IsYAssigned = Columns.Any(c => c.Role == ColumnRole.Y);
        IsZAssigned = Columns.Any(c => c.Role == ColumnRole.Z);
        OnPropertyChanged(nameof(HasZOnlyGeometry));
    }

    private static string ColumnValue(int index) => $"{ColumnValuePrefix}{index}";

    /// <summary>
    /// Example: "column:7" gives 7; null, the None and Manual sentinels, and "column:x" give null.
    /// </summary>
    private static int? ParseColumnValue(string? value) =>
        value is not null
        && value.StartsWith(ColumnValuePrefix, StringComparison.Ordinal)
        && int.TryParse(value[ColumnValuePrefix.Length..], out int index)
            ? index
            : null;

    private void TryAutoPairYAfterX()
    {
        // Only fills Y while it is None; a Manual or column choice is never overwritten. Example:
        // X on "column:3" proposes "column:4" if that column is Int32, Int64 or Double. Y is
        // written through its field, so the Y setter's duplicate clearing and role rebuild do not
        // run here.
        if (_selectedYCoordinate != NoneCoordinateValue) return;
        int? xIdx = ParseColumnValue(_selectedXCoordinate);
        if (xIdx is null) return;

        int candidate = xIdx.Value + 1;
        if (candidate >= Columns.Count) return;
        var type = Columns[candidate].Type;
        bool isNumeric = type is InferredType.Int32 or InferredType.Int64 or InferredType.Double;
        if (!isNumeric) return;

        _selectedYCoordinate = ColumnValue(candidate);
        OnPropertyChanged(nameof(SelectedYCoordinate));
        OnPropertyChanged(nameof(IsManualYSelected));
    }

    private void ClearDuplicateCoordinateSelections(string value, ColumnRole role)
    {
        // Only column selections are de-duplicated; None and Manual may appear in several of X, Y
        // and Z at once.
        if (ParseColumnValue(value) is null) return;

        if (role != ColumnRole.X && _selectedXCoordinate == value)
        {
            _selectedXCoordinate = NoneCoordinateValue;
            OnPropertyChanged(nameof(SelectedXCoordinate));
            OnPropertyChanged(nameof(IsManualXSelected));
        }

        if (role != ColumnRole.Y && _selectedYCoordinate == value)
        {
            _selectedYCoordinate = NoneCoordinateValue;
            OnPropertyChanged(nameof(SelectedYCoordinate));
            OnPropertyChanged(nameof(IsManualYSelected));
        }

        if (role != ColumnRole.Z && _selectedZCoordinate == value)
        {
            _selectedZCoordinate = NoneCoordinateValue;
            OnPropertyChanged(nameof(SelectedZCoordinate));
            OnPropertyChanged(nameof(IsManualZSelected));
        }
    }

    /// <summary>
    /// Roles are rebuilt from scratch: every X, Y and Z role is cleared, then X, Y and Z are set in
    /// that order from the three selections. The flag makes OnColumnPropertyChanged ignore these
    /// role writes, so its uniqueness pass cannot reset columns while they are being reassigned.
    /// </summary>
    private void ApplyCoordinateRoleSelections()
    {
        _enforcingRoleUniqueness = true;
        try
        {
            foreach (var col in Columns)
            {
                if (col.Role is ColumnRole.X or ColumnRole.Y or ColumnRole.Z)
                    col.Role = ColumnRole.None;
            }

            SetRoleFromSelection(SelectedXCoordinate, ColumnRole.X);
            SetRoleFromSelection(SelectedYCoordinate, ColumnRole.Y);
            SetRoleFromSelection(SelectedZCoordinate, ColumnRole.Z);
            RefreshCoordinateAssignmentState();
        }
        finally
        {
            _enforcingRoleUniqueness = false;
        }
    }

    /// <summary>
    /// Parses a <see cref="ColumnValue"/> combo selection and sets the matching column's role.
    /// Does nothing for non-column selections (None / Manual / foreign values).
    /// </summary>
    private void SetRoleFromSelection(string selection, ColumnRole role)
    {
        int? index = ParseColumnValue(selection);
        if (index is null) return;

        var target = Columns.FirstOrDefault(c => c.Index == index.Value);
        if (target is not null) target.Role = role;
    }

    /// <summary>
    /// The numeric-column coordinate combos only show columns whose <see cref="ColumnEditState.Type"/>
    /// is Int32/Int64/Double. Resets a coordinate selection to None when the operator's prior
    /// choice was for a column that drifted out of that set (e.g. they pre-selected X, then changed
    /// that column's type to String in the Parse grid). Without this guard the combo loses its
    /// SelectedItem binding silently while the backing property still points at a string column.
    /// </summary>
    private void EnsureCoordinateSelectionsAreNumeric()
    {
        if (SelectedColumnIsNotNumeric(SelectedXCoordinate)) SelectedXCoordinate = NoneCoordinateValue;
        if (SelectedColumnIsNotNumeric(SelectedYCoordinate)) SelectedYCoordinate = NoneCoordinateValue;
        if (SelectedColumnIsNotNumeric(SelectedZCoordinate)) SelectedZCoordinate = NoneCoordinateValue;
    }

    private bool SelectedColumnIsNotNumeric(string selection)
    {
        int? index = ParseColumnValue(selection);
        // None, Manual and unparsable selections never count as non-numeric. A column index with
        // no matching column does count, so that selection is reset to None.
        if (index is null) return false;

        var column = Columns.FirstOrDefault(c => c.Index == index.Value);
        if (column is null) return true;

        return column.Type is not (InferredType.Int32 or InferredType.Int64 or InferredType.Double);
    }

    private void NotifyCoordinateOptionPropertiesChanged()
    {
        OnPropertyChanged(nameof(CoordinateOptions));
        OnPropertyChanged(nameof(ZCoordinateOptions));
    }

    // Preamble tab

    public bool IsPreambleTabEnabled => !IsLas && ScanResult is not null;

    /// <summary>
    /// A key change only affects the preview, so the option lists are not raised.
    /// </summary>
    public int PreambleKeyColumnIndex
    {
        get => _preambleKeyColumnIndex;
        set
        {
            if (_preambleKeyColumnIndex == value) return;
            _preambleKeyColumnIndex = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PreambleTablePreview));
        }
    }

    public int? PreambleValueColumnIndex   // null = "(none)" - key-only mode
    {
        get => _preambleValueColumnIndex;
        set
        {
            if (_preambleValueColumnIndex == value) return;
            _preambleValueColumnIndex = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PreambleTablePreview));
        }
    }

    public int? PreambleStartRow
    {
        get => _preambleStartRow;
        set
        {
            if (_preambleStartRow == value) return;
            _preambleStartRow = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PreambleRowsView));
            OnPropertyChanged(nameof(PreambleTablePreview));
        }
    }

    public int? PreambleStopRow
    {
        get => _preambleStopRow;
        set
        {
            if (_preambleStopRow == value) return;
            _preambleStopRow = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PreambleRowsView));
            OnPropertyChanged(nameof(PreambleTablePreview));
        }
    }

    /// <summary>Preamble-table separator. <c>null</c> = "Auto (column-based)".</summary>
    public string? PreambleKvSeparator
    {
        get => _preambleKvSeparator;
        set
        {
            if (_preambleKvSeparator == value) return;
            _preambleKvSeparator = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PreambleTablePreview));
        }
    }

    public IReadOnlyList<PreambleKvSeparatorOption> PreambleKvSeparatorOptions { get; } =
    [
        new(null,    "Auto (column-based)"),
        new(":",     "Colon  ( : )"),
        new("=",     "Equals ( = )"),
        new(",",     "Comma  ( , )"),
        new(@"\s",   "Whitespace"),
    ];

    /// <summary>
    /// Preamble rows above the detected header (the whole file when no header is found),
    /// clipped to the Start/Stop row range.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<string>> MetadataOnlyPreambleRows
    {
        get
        {
            if (ScanResult is null) return [];
            // -1 stands for "no header", so all preamble rows are used; otherwise only the rows
            // before the header index are kept.
            int headerIdx = ScanResult.Classification?.HeaderRowIndex ?? -1;
            var rows = headerIdx >= 0
                ? ScanResult.PreambleRows.Take(headerIdx).ToList()
                : ScanResult.PreambleRows;
            // Start and Stop are 1-based and inclusive; null Start means 1 and null Stop means the
            // last row. Example: Start 2, Stop 4 over 10 rows skips 1 and takes 3, giving rows 2
            // to 4. Start past Stop, or Stop 0, yields no rows.
            int s = Math.Max(0, (_preambleStartRow ?? 1) - 1);
            int e = Math.Min(rows.Count, _preambleStopRow ?? rows.Count);
            if (s >= e) return [];
            return rows.Skip(s).Take(e - s).ToList();
        }
    }

    public IReadOnlyList<PreambleColumnOption> PreambleKeyColumnOptions =>
        BuildPreambleColumnOptions(includeNone: false);

    public IReadOnlyList<PreambleColumnOption> PreambleValueColumnOptions =>
        BuildPreambleColumnOptions(includeNone: true);

    /// <summary>
    /// One option per column of the widest clipped row. The label shows up to three non-blank
    /// sample cells, e.g. "Column 2 (a, b, c)". "(none)" is appended last and only for the value
    /// picker.
    /// </summary>
    private IReadOnlyList<PreambleColumnOption> BuildPreambleColumnOptions(bool includeNone)
    {
        var rows = MetadataOnlyPreambleRows;
        if (rows.Count == 0) return [];
        int maxCols = rows.Max(r => r.Count);
        var options = new List<PreambleColumnOption>(maxCols + (includeNone ? 1 : 0));
        for (int i = 0; i < maxCols; i++)
        {
            string samples = string.Join(", ",
                rows.Select(r => i < r.Count ? r[i] : "")
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Take(3));
            string label = string.IsNullOrEmpty(samples)
                ? $"Column {i + 1}"
                : $"Column {i + 1} ({samples})";
            options.Add(new PreambleColumnOption(i, label));
        }
        if (includeNone) options.Add(new PreambleColumnOption(null, "(none)"));
        return options;
    }

    /// <summary>
    /// Rebuilt on every read from the clipped rows and the current key, value and separator
    /// settings.
    /// </summary>
    public IReadOnlyList<PreambleEntry> PreambleTablePreview =>
        PreambleTableSchema.BuildEntries(
            MetadataOnlyPreambleRows,
            ScanResult?.Delimiter ?? ',',
            _preambleKvSeparator,
            _preambleKeyColumnIndex,
            _preambleValueColumnIndex);

    /// <summary>
    /// Ragged rows are padded with empty strings up to the widest row. Returns null when no
    /// preamble rows fall inside the range.
    /// </summary>
    public DataView? PreambleRowsView
    {
        get
        {
            var rows = MetadataOnlyPreambleRows;
            if (rows.Count == 0) return null;
            int maxCols = rows.Max(r => r.Count);
            var table = new DataTable();
            for (int i = 0; i < maxCols; i++)
                table.Columns.Add($"Col {i + 1}", typeof(string));
            foreach (var r in rows)
            {
                var values = new object[maxCols];
                for (int i = 0; i < maxCols; i++)
                    values[i] = i < r.Count ? r[i] : "";
                table.Rows.Add(values);
            }
            return table.DefaultView;
        }
    }

    public int OmittedAnomalyCount { get; private set; }

    public void PopulateAnomaliesFromScan()
    {
        // Handlers are detached before Clear so replaced edit states no longer write into
        // CellOverrides.
        foreach (var a in Anomalies)
            a.PropertyChanged -= OnAnomalyEditStateChanged;

        Anomalies.Clear();
        // Every rule, cell override and inserted value is dropped here, so operator fixes from a
        // previous scan do not carry over.
        UseForAllRules.Clear();
        CellOverrides.Clear();
        InsertedValues.Clear();

        OmittedAnomalyCount = 0;
        OnPropertyChanged(nameof(OmittedAnomalyCount));

        // OmittedAnomalyCount is reset and raised before this check, so a cleared scan also clears
        // the count.
        if (ScanResult is null) return;

        int displayed = 0;
        foreach (var anomaly in ScanResult.Anomalies)
        {
            // At most AnomalyDisplayCap edit states are created. Example: 1500 anomalies show 1000
            // and set OmittedAnomalyCount to 500.
            if (displayed >= AnomalyDisplayCap)
            {
                OmittedAnomalyCount = ScanResult.Anomalies.Count - displayed;
                OnPropertyChanged(nameof(OmittedAnomalyCount));
                return;
            }
            var editState = new AnomalyEditState(anomaly);
            editState.PropertyChanged += OnAnomalyEditStateChanged;
            Anomalies.Add(editState);
            displayed++;
        }
    }

    private void OnAnomalyEditStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AnomalyEditState.Action)) return;
        if (sender is not AnomalyEditState a) return;
        // Keyed by (FileLine, ColumnIndex); a later action on the same cell replaces the earlier
        // one. Only Action changes are recorded.
        CellOverrides[(a.FileLine, a.ColumnIndex)] = a.Action;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One row in the Row overrides dropdowns. <see cref="Index"/> is the 1-indexed row number
    /// (or null for "(none)"). <see cref="Preview"/> is the row's tokenized cells joined for the
    /// label, truncated for view. Bound as the SelectedItem on the Rows-tab Header / Unit dropdown.
    /// </summary>
    public sealed record RowCandidate(int? Index, string Preview);
}
