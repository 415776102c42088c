/*
 * Manages a dockable pane tied to one map. It holds a list of AGS input items, which are picked
 * files plus feature layers named ..._LOCA. It grades each file with a scan, shows one group as
 * paged, column-aligned text filtered by checked LOCA_IDs, previews LOCA points on the map, saves
 * merged files, and imports into a file geodatabase. The constructor reads the map URI, seeds the
 * list from the map, builds commands and subscribes to layer and map events. Import runs in
 * phases: create tables, write plain tables, write LOCA points while keeping their coordinates,
 * place depth rows below their borehole, then save edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.Internal.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using ArcGIS.Desktop.Mapping.Extensions;
using Microsoft.Extensions.Logging;
using static Cyvelio.GroundModelModule;
using ArcGIS.Desktop.Editing;
using System.IO;
using System.Text.RegularExpressions;
using FieldDescription = ArcGIS.Core.Data.DDL.FieldDescription;

namespace Cyvelio
{
    /// <summary>
    /// The view model for the log viewer in the table of contents. <see cref="GroundModelModule"/> hosts the start point of the application.
    /// </summary>
    public class LogViewerPaneViewModel : TOCMapPaneProviderPane
    {
        /// <summary>
        /// Reads the map URI from the view before the list, caption and commands are set up, since
        /// AddLayersFromMap, the caption lookup, GetMap and the map preview all key on it.
        /// </summary>
        public LogViewerPaneViewModel(CIMView view) : base(view)
        {
            // The logger comes from the GroundModelCore container and is shared by the scan, merge
            // and import paths for error and progress records.
            _logger = GroundModelCore.Resolve<ILogger>();
            _dockUnderMapView = true;
            _viewDefinition = ((CIMObject) view).ToJson();

            // Starts empty; items arrive from AddLayersFromMap, OnLayersAdded and the two browse
            // commands, each of which assigns a fresh list to AGSInputItems.
            _agsInputItems = new List<PathItem>();

            _AGSSScannerGroupNames = new List<string>();

            // Create stores the map URI under the MAPURI key, so panes made that way find it here;
            // the value ties this pane to exactly one map.
            var mapuri = ((view as CIMGenericView).ViewProperties)?["MAPURI"].ToString();
            MapUri = mapuri;
            // AddLayersFromMap only queues its work on QueuedTask and returns, so the list of
            // _LOCA layers fills in some time after the constructor finishes.
            AddLayersFromMap(mapuri);


            var pane = FindPaneByURI(mapuri);
            // With no pane found, pane?.Caption is null and the caption reads "Log Viewer : " with
            // nothing after it.
            UpdateCaption(pane?.Caption);


            /* Create Commands*/
            BrowseAGSFileCommand = new RelayCommand(() => BrowseAGSFile(), () => CanBrowseAGSFile(), true);
            // Each command pairs an action with a Can... predicate that WPF polls;
            // UpdateFromCheckedScannerLocaIds calls CommandManager.InvalidateRequerySuggested so
            // the predicates are re-read after the checked LOCA_IDs change.
            BrowseAGSFolderCommand = new RelayCommand(() => BrowseAGSFolder(), () => CanBrowseAGSFolder(), true);
            ScanAllCommand = new RelayCommand(() => ScanAll(), () => CanScanAll(), true);
            ScanSelectedCommand = new RelayCommand(() => ScanSelected(), () => CanScanSelected(), true);
            RemoveSelectedCommand = new RelayCommand(() => RemoveSelected(), () => CanRemoveSelected(), true);
            ClearAllCommand = new RelayCommand(() => ClearAll(), () => CanClearAll(), true);
            NextPageInGroupCommand = new RelayCommand(() => ExecuteNextPageInGroupCommand(),
                () => CanNextPageInGroupCommand(), true);
            PreviousPageInGroupCommand = new RelayCommand(() => ExecutePreviousPageInGroupCommand(),
                () => CanPreviousPageInGroupCommand(), true);
            // Last and First reuse the Next and Previous predicates: jumping to the last page is
            // allowed exactly when a next page exists, and likewise for the first page.
            LastPageInGroupCommand =
                new RelayCommand(() => ExecuteLastPageInGroupCommand(), () => CanNextPageInGroupCommand(), true);
            FirstPageInGroupCommand = new RelayCommand(() => ExecuteFirstPageInGroupCommand(),
                () => CanPreviousPageInGroupCommand(), true);

            // ImportCommand works on checked files or falls back to the selected item,
            // MapPreViewCommand needs a file with X,Y columns and checked LOCA_IDs, and
            // SaveMergedAGSCommand needs at least two checked items.
            ImportCommand = new RelayCommand(() => ExecuteImportCommand(), () => CanExecuteImportCommand(), true);
            MapPreViewCommand = new RelayCommand(() => ExecuteMapPreViewCommand(), () => CanExecuteMapPreViewCommand(), true);
            SaveMergedAGSCommand = new RelayCommand(() => ExecuteSaveMergedAGSCommand(), () => CanExecuteSaveMergedAGSCommand(), true);

            //Subscribe to layer added and removed events
            LayersAddedEvent.Subscribe(OnLayersAdded, false);
            LayersRemovedEvent.Subscribe(OnLayersRemoved);

            //Subscribe to the MapPropertyChanged event to get notified when map properties are changed. e.g. when the map is renamed.
            MapPropertyChangedEvent.Subscribe(OnMapPropertyChanged);
        }


        //---------------------------Commands-----------------------------------------------     
        public ICommand BrowseAGSFileCommand { get; }
        public ICommand BrowseAGSFolderCommand { get; }
        public ICommand ScanAllCommand { get; }
        public ICommand ScanSelectedCommand { get; }
        public ICommand RemoveSelectedCommand { get; }
        public ICommand ClearAllCommand { get; }
        public ICommand FirstPageInGroupCommand { get; }
        public ICommand NextPageInGroupCommand { get; }
        public ICommand PreviousPageInGroupCommand { get; }
        public ICommand LastPageInGroupCommand { get; }
        public ICommand ImportCommand { get; }
        public ICommand MapPreViewCommand { get; }
        public ICommand SaveMergedAGSCommand { get; }

        //----------------------Data-Binding-----------------------------------
        private List<PathItem> _agsInputItems;
        /// <summary>
        /// Group names of the selected file, sorted alphabetically for the group picker.
        /// </summary>
        private List<string> _AGSSScannerGroupNames;
        private string ScanLogText_;
        private ILogger _logger = null;

        // Total in-scope AGS lines emitted right before import begins. Logged in
        // the final summary popup. Reset at the start of each ExecuteImportTask call.
        private int _lastImportLineTotal = 0;

        /// <summary>
        /// IMPORTANT: To be used in QueuedTask.Run Action only since data-binding needs to occur on the main thread.
        /// </summary>
        public string ScanLogText
        {
            get { return ScanLogText_; }
            set
            {
                ScanLogText_ = value;
                NotifyPropertyChanged(() => ScanLogText);
            }
        }

        /// <summary>
        /// IMPORTANT: To be used in QueuedTask.Run Action only since data-binding needs to occur on the main thread.
        /// </summary>
        public void AppendLog(string line)
        {
            // A null log counts as empty, so the first line is stored without a leading newline:
            // appending "A" then "B" gives "A\nB". Each call rebuilds the whole string and raises
            // one change notification.
            var existing = ScanLogText ?? string.Empty;
            ScanLogText = existing.Length == 0 ? line : existing + "\n" + line;
        }

        /// <summary>
        /// UI code for the elevation sign rule: 0 no change, 1 flip, 2 force negative, 3 force
        /// positive. UpdateReadSettingsSignRule and UpdateSignRuleFromReadSettings translate it to
        /// and from Z_SIGN_OP.
        /// </summary>
        private int GroundLevelSignRule_ = 0;

        public int GroundLevelSignRule
        {
            get { return GroundLevelSignRule_; }
            set
            {
                GroundLevelSignRule_ = value;
                NotifyPropertyChanged(() => GroundLevelSignRule);
            }
        }

        /// <summary>
        /// Event is fired by framework when a maplayer is opened or added to the map.
        /// </summary>
        /// <param name="args"></param>
        private void OnLayersAdded(LayerEventsArgs args)
        {
            // Runs on QueuedTask, where layer properties are read. Only layers whose names end in
            // _LOCA become items; they are appended to a copy of the list and the copy is assigned
            // so that binding sees a new reference.
            QueuedTask.Run(() =>
            {
                var locaLayers = args.Layers.Where(l => l.Name.EndsWith("_LOCA")).Select(l => CreatePathItem(l));
                var newPathItems = new List<PathItem>(AGSInputItems);
                newPathItems.AddRange(locaLayers);
                AGSInputItems = newPathItems;
            });
        }

        /// <summary>
        /// Event is fired by framework when a maplayer is removed from the map.
        /// </summary>
        /// <param name="args"></param>
        private void OnLayersRemoved(LayerEventsArgs args)
        {
            // Layer items store the layer URI as their Path (see CreatePathItem), so the removed
            // layers' URIs are all LayersRemoved needs to find them.
            var removedCIMs = args.Layers.Select(l => l.URI);
            LayersRemoved(removedCIMs);
        }

        /// <summary>
        /// Backing value for ProgressBarVisibility; hidden until SetProgressVisibility raises the
        /// counter above zero.
        /// </summary>
        private Visibility progbar = Visibility.Hidden;

        public Visibility ProgressBarVisibility
        {
            get { return progbar; }
            set
            {
                SetProperty(ref this.progbar, value,
                    () => ProgressBarVisibility);
                this.NotifyPropertyChanged("ProgressBarVisibility");
            }
        }

        /// <summary>
        /// Counts running operations that asked for the progress bar. Example: a scan starts (1), a
        /// folder browse starts (2), the scan ends (1) and the bar stays visible; the browse ends
        /// (0) and it hides. Every true call needs a matching false call.
        /// </summary>
        private int progressbar_counter = 0;

        public void SetProgressVisibility(bool visible)
        {
            if (visible)
            {
                progressbar_counter++;
            }

            if (!visible)
            {
                progressbar_counter--;
            }

            if (progressbar_counter > 0)
            {
                ProgressBarVisibility = Visibility.Visible;
            }
            else
            {
                ProgressBarVisibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Set by CurrentScannerGroupChanged: true when the displayed group has a LOCA_ID column,
        /// so the LOCA_ID filter list is only active for groups it can filter.
        /// </summary>
        bool _LocaIDListViewEnabled = false;

        public bool LocaIDListViewEnabled
        {
            get { return _LocaIDListViewEnabled; }
            set { SetProperty(ref this._LocaIDListViewEnabled, value, () => LocaIDListViewEnabled); }
        }

        /// <summary>
        /// One entry per LOCA_ID in the LOCA group of the selected file. Checked entries filter
        /// every group that has a LOCA_ID column and choose the points for the map preview.
        /// </summary>
        List<AGSListViewItem> _scannerLocaIds = new List<AGSListViewItem>();

        public List<AGSListViewItem> ScannerLOCAIds
        {
            get { return _scannerLocaIds; }
            set { SetProperty(ref this._scannerLocaIds, value, () => ScannerLOCAIds); }
        }

        /// <summary>
        /// Master checkbox for the LOCA_ID list. Unchecking every entry clears it through
        /// UpdateFromCheckedScannerLocaIds, but checking them all one by one does not set it.
        /// </summary>
        bool AllScannerLocaIdsChecked_ = false;

        public bool AllScannerLocaIdsChecked
        {
            get { return AllScannerLocaIdsChecked_; }
            set { SetProperty(ref this.AllScannerLocaIdsChecked_, value, () => AllScannerLocaIdsChecked); }
        }

        /// <summary>
        /// Copies the master checkbox onto every item and assigns the items in a new list so the
        /// list view rebinds; the items themselves are the same objects. It then re-filters the
        /// current group through UpdateFromCheckedScannerLocaIds.
        /// </summary>
        public void UpdateFromCheckedAllScannerLocaIds()
        {
            var check = AllScannerLocaIdsChecked;
            var items = new List<AGSListViewItem>();
            foreach (var item in ScannerLOCAIds)
            {
                item.IsChecked = check;
                items.Add(item);
            }

            ScannerLOCAIds = items;
            UpdateFromCheckedScannerLocaIds();
        }

        /// <summary>
        /// Looks up the project map whose URI equals MapUri. The search and the GetMap calls run on
        /// QueuedTask, and the awaited map is handed back to the caller.
        /// </summary>
        public async Task<Map> GetMap()
        {
            var map = await QueuedTask.Run(() =>
            {
                var mapprojectitems = Project.Current.GetItems<MapProjectItem>();
                var mapuri = MapUri;
                var mapitem = mapprojectitems.Where(m => m.GetMap().URI == mapuri).FirstOrDefault();
                return mapitem.GetMap();
            });
            return map;
        }

        private void AddLayersFromMap(string mapuri)
        {
            // Fire-and-forget: the queued task is not awaited. For the project map with this URI
            // it collects the _LOCA feature layers and appends those whose Path is not yet in the
            // list.
            QueuedTask.Run(async () =>
            {
                var map = await GetMap();
                var mapprojectitems = Project.Current.GetItems<MapProjectItem>();
                foreach (var mapprojectitem in mapprojectitems)
                {
                    if (mapprojectitem.GetMap().URI == mapuri)
                    {
                        var locaLayers = GetLOCALayers(map);
                        var pathItems = AGSInputItems;
                        var retPathItems = new List<PathItem>(pathItems);
                        // Existence is checked against a snapshot of the list taken before this
                        // pass, so layers already present, for example added earlier by
                        // OnLayersAdded, are not added twice.
                        var newPathItemsCopy = pathItems.ToList();
                        foreach (var locaLayer in locaLayers)
                        {
                            if (newPathItemsCopy.Find((i) => i.Path == locaLayer.Path) == null)
                            {
                                retPathItems.Add(locaLayer);
                            }
                        }

                        AGSInputItems = retPathItems;
                    }
                }
            });
        }

        /// <summary>
        /// Toggles a line-number gutter. The setter re-renders the page, so it expects a selected
        /// input item, since PageChanged reads its ReadSettings.
        /// </summary>
        bool ShowLineNumbers_ = false;

        public bool ShowLineNumbers
        {
            get { return ShowLineNumbers_; }
            set
            {
                SetProperty(ref this.ShowLineNumbers_, value, () => ShowLineNumbers);
                PageChanged();
            }
        }

        /// <summary>
        /// The item selected in the input list. Most scanner and preview methods dereference it
        /// directly, so their callers or Can... predicates make sure one is selected.
        /// </summary>
        PathItem _AGSInputItem = null;

        public PathItem AGSInputItem
        {
            get { return _AGSInputItem; }
            set { SetProperty(ref this._AGSInputItem, value, () => AGSInputItem); }
        }

        /// <summary>
        /// Only file items have a scanner view; layer items and an empty selection disable it.
        /// </summary>
        public bool ScannerIsEnabled
        {
            get
            {
                if (AGSInputItem == null) return false;
                if (AGSInputItem.GetItemType != PathItem.ItemType.File) return false;
                return true;
            }
        }

        /// <summary>
        /// The log viewer needs an item that is both initialised and importable; the scan is what
        /// decides importability.
        /// </summary>
        public bool LogViewerIsEnabled
        {
            get
            {
                if (AGSInputItem == null) return false;
                if (!AGSInputItem.IsInit) return false;
                if (!AGSInputItem.IsImportable) return false;
                return true;
            }
        }

        /// <summary>
        /// Paging state for the displayed group. It is replaced with a new instance whenever the
        /// table changes, so paging always matches the current row count.
        /// </summary>
        public Paginator paginator = new Paginator();

        string _currentScannerGroup = null;

        public string CurrentScannerGroup
        {
            get { return _currentScannerGroup; }
            set { SetProperty(ref _currentScannerGroup, value, () => CurrentScannerGroup); }
        }

        /// <summary>
        /// Rows shown per page, passed to every Paginator built from a table here.
        /// </summary>
        public int GroupPageSize = 50;

        /// <summary>
        /// The rows currently on screen: a whole group, or the group filtered to the checked
        /// LOCA_IDs. PageChanged assumes it belongs to CurrentScannerGroup.
        /// </summary>
        AGSTableLines currentTable_ = new AGSTableLines(string.Empty, string.Empty);

        public AGSTableLines CurrentTable
        {
            get { return currentTable_; }
            set { SetProperty(ref currentTable_, value, () => CurrentTable); }
        }

        public List<PathItem> AGSInputItems
        {
            get { return _agsInputItems; }
            set { SetProperty(ref this._agsInputItems, value, () => AGSInputItems); }
        }

        /// <summary>
        /// Pushes the UI sign rule into the selected file's ReadSettings, which the import path
        /// reads too. Nothing changes when the file has no elevation column, and a rule outside 0
        /// to 3 leaves ZSignOp as it was. Example: rule 2 sets SET_NEGATIVE.
        /// </summary>
        public void UpdateReadSettingsSignRule()
        {
            if (AGSInputItem == null) return;
            var settings = AGSInputItem.ReadSettings;
            if (settings.ZColumn == AGSLocationCoordinates.Z_COLUMN.NONE) return;
            if (GroundLevelSignRule == 0) settings.ZSignOp = AGSLocationCoordinates.Z_SIGN_OP.NO_OP;
            if (GroundLevelSignRule == 1) settings.ZSignOp = AGSLocationCoordinates.Z_SIGN_OP.FLIP;
            if (GroundLevelSignRule == 2) settings.ZSignOp = AGSLocationCoordinates.Z_SIGN_OP.SET_NEGATIVE;
            if (GroundLevelSignRule == 3) settings.ZSignOp = AGSLocationCoordinates.Z_SIGN_OP.SET_POSITIVE;
        }

        /// <summary>
        /// Reverse of UpdateReadSettingsSignRule, called after a file is selected or an import
        /// stored a sign op. Unlike the forward direction it does not check for an elevation
        /// column.
        /// </summary>
        public void UpdateSignRuleFromReadSettings()
        {
            if (AGSInputItem == null) return;
            var settings = AGSInputItem.ReadSettings;
            if (settings.ZSignOp == AGSLocationCoordinates.Z_SIGN_OP.NO_OP) GroundLevelSignRule = 0;
            if (settings.ZSignOp == AGSLocationCoordinates.Z_SIGN_OP.FLIP) GroundLevelSignRule = 1;
            if (settings.ZSignOp == AGSLocationCoordinates.Z_SIGN_OP.SET_NEGATIVE) GroundLevelSignRule = 2;
            if (settings.ZSignOp == AGSLocationCoordinates.Z_SIGN_OP.SET_POSITIVE) GroundLevelSignRule = 3;
        }

        public List<string> AGSScannerGroupNames
        {
            get { return _AGSSScannerGroupNames; }
            set { SetProperty(ref this._AGSSScannerGroupNames, value, () => AGSScannerGroupNames); }
        }

        /// <summary>
        /// Padded GROUP, HEADING, UNIT and TYPE lines shown above the data; PageChanged fills them,
        /// optionally prefixed with file line numbers.
        /// </summary>
        private string editorContentGroupLabel;
        private string editorContentHeading;
        private string editorContentUnit;
        private string editorContentType;

        public string EditorContentGroupLabel
        {
            get { return editorContentGroupLabel; }
            set { SetProperty(ref this.editorContentGroupLabel, value, () => EditorContentGroupLabel); }
        }

        public string EditorContentHeading
        {
            get { return editorContentHeading; }
            set { SetProperty(ref this.editorContentHeading, value, () => EditorContentHeading); }
        }

        public string EditorContentUnit
        {
            get { return editorContentUnit; }
            set { SetProperty(ref this.editorContentUnit, value, () => EditorContentUnit); }
        }

        public string EditorContentType
        {
            get { return editorContentType; }
            set { SetProperty(ref this.editorContentType, value, () => EditorContentType); }
        }

        /// <summary>
        /// Padded text of the current page, heading first, as built by PageChanged.
        /// </summary>
        private string currentTableData;

        public string CurrentGroupData
        {
            get { return currentTableData; }
            set { SetProperty(ref this.currentTableData, value, () => CurrentGroupData); }
        }

        /// <summary>
        /// Clears all scanner controls of input. 
        /// </summary>
        private void ClearScannerData()
        {
            // Resets every scanner view property to empty and puts a default paginator in place of
            // the old one.
            AGSScannerGroupNames = new List<string>();
            ScannerLOCAIds = new List<AGSListViewItem>();
            CurrentTable = new AGSTableLines(string.Empty, string.Empty);
            paginator = new Paginator();
            CurrentScannerGroup = string.Empty;
            EditorContentGroupLabel = string.Empty;
            EditorContentType = string.Empty;
            EditorContentUnit = string.Empty;
            EditorContentHeading = string.Empty;
            CurrentGroupData = string.Empty;
        }

        private void ClearCurveViewer()
        {
        }

        public void UpdateFromCheckedScannerLocaIds()
        {
            // Clears the master checkbox when no LOCA_ID is checked. It then re-filters the
            // displayed group and asks WPF to re-query command states, because the map preview
            // predicate depends on the checked LOCA_IDs.
            if (ScannerLOCAIds.Any((i) => i.IsChecked == true) == false)
            {
                AllScannerLocaIdsChecked = false;
            }

            CurrentScannerGroupChanged();
            CommandManager.InvalidateRequerySuggested();
        }

        public void UpdateFromScanStateChanged()
        {
            // Raises a change for the whole input list so rows that show scan state refresh
            // without the list being replaced.
            NotifyPropertyChanged(() => AGSInputItems);
        }

        public async Task Scan(PathItem inputItem)
        {
            // Brackets the scan with the progress counter. There is no try/finally here: when
            // ScanWorker throws, ScanSelected's catch makes the matching decrement.
            SetProgressVisibility(true);
            await QueuedTask.Run(() => ScanWorker(inputItem));
            SetProgressVisibility(false);
            if (inputItem == AGSInputItem) // Must be done in case the user selects another inputItem inbetween
            {
                NotifyPropertyChanged(() => ScannerIsEnabled);
                NotifyPropertyChanged(() => LogViewerIsEnabled);
            }
        }

        /// <summary>
        /// Scans items in parallel, one Task.Run per item, and blocks the calling queued thread
        /// until all finish. A failure in any scan surfaces as an AggregateException from
        /// Task.WaitAll, which ScanAll catches. The returned task is already complete because the
        /// work has finished.
        /// </summary>
        private Task ScanWorker(List<PathItem> inputItems)
        {
            var tasks = new Task[inputItems.Count];
            for (int i = 0; i < inputItems.Count; i++)
            {
                // Copying the element into a local gives each lambda its own item; capturing i
                // would read the index after the loop has moved on.
                var item = inputItems[i];
                tasks[i] = Task.Run(() => { ScanWorker(item); });
            }

            Task.WaitAll(tasks);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks one file and settles its ScanState. Problems accumulate in ScanMessages: missing
        /// LOCA group, no groups, validator findings, and no X,Y columns in LOCA. Any error gives
        /// SCAN_ERROR; otherwise any warning gives SCAN_WARNING, else SCAN_OK. Setup runs after the
        /// state is final. Example: a file with no groups records "No LOCA group found" then "No
        /// groups found".
        /// </summary>
        public void ScanWorker(PathItem inputItem)
        {
            var scanner = inputItem.Scanner;
            scanner.ReadGroups();
            var groupnames = scanner.GroupNames();
            var scanerror = false;
            // Group names are matched exactly, so a group spelled differently from LOCA counts as
            // missing.
            if (groupnames.IndexOf("LOCA") == -1)
            {
                var message = "No LOCA group found";
                inputItem.ScanMessages.Add(message);
                inputItem.ScanState = PathItem.SCAN_STATE.SCAN_ERROR;
                scanerror = true;
            }

            if (groupnames.Count == 0)
            {
                var message = "No groups found";
                inputItem.ScanMessages.Add(message);
                inputItem.ScanState = PathItem.SCAN_STATE.SCAN_ERROR;
                scanerror = true;
            }

            // All structural validation (required headers, fixed header row set,
            // data-line cardinality, empty header tokens) is performed by
            // AGSScanValidator. Error-severity findings mark the file unimportable;
            // Warning-severity findings keep the file importable with a heads-up.
            var hasWarning = false;
            // Each finding's message is kept whatever its severity, so the scan log shows warnings
            // as well as errors.
            foreach (var finding in AGSScanValidator.Validate(scanner))
            {
                inputItem.ScanMessages.Add(finding.Message);
                if (finding.Severity == ScanSeverity.Error)
                    scanerror = true;
                else
                    hasWarning = true;
                // Rows with fewer values than the heading are remembered by group, row index in
                // the group and file line: BuildSkipsByGroup later turns the row indices into skip
                // sets, and the import prompt lists the file lines.
                if (finding.Kind == ScanFindingKind.DataRowMissingFields)
                {
                    inputItem.MissingFieldRows.Add(new PathItem.MissingFieldRow(
                        finding.GroupName,
                        finding.RowIndexInGroup,
                        finding.FileLine));
                }
            }

            // The X,Y check needs a LOCA group, so it runs only when one exists; a file without
            // LOCA already has an error from the first check.
            if (groupnames.IndexOf("LOCA") != -1)
            {
                var loca_id_index = AGSReadSettings.FindReaderSettings(scanner).XYColumns;
                // Without an X,Y column pair neither the LOCA points nor the depth features can be
                // placed, so this is an error rather than a warning.
                if (loca_id_index == AGSLocationCoordinates.XY_COLUMNS.NONE)
                {
                    var message = "Error in group LOCA: No data columns for X, Y coordinates found";
                    inputItem.ScanMessages.Add(message);
                    inputItem.ScanState = PathItem.SCAN_STATE.SCAN_ERROR;
                    scanerror = true;
                }
            }

            // Note: do not raise an extra dialog box here if the scan finds issues, let the user inspect log first then decide what to do.
            if (scanerror)
            {
                // Earlier checks may already have set SCAN_ERROR; this block decides the state
                // once from the collected flags, with errors taking priority over warnings.
                inputItem.ScanState = PathItem.SCAN_STATE.SCAN_ERROR;
            }
            else if (hasWarning)
            {
                inputItem.ScanState = PathItem.SCAN_STATE.SCAN_WARNING;
            }
            else
            {
                inputItem.ScanState = PathItem.SCAN_STATE.SCAN_OK;
            }

            inputItem.Setup();
        }

        /// <summary>
        /// Refreshes the scanner view for the selected item. No selection clears it. A file item
        /// gets its groups, log text, LOCA_ID list and sign rule, opening on LOCA when present. A
        /// layer item clears the view. The closing notifications update the enabled flags, except
        /// when the file has no groups and the method returns early.
        /// </summary>
        public void UpdateFromSelectedInputItem()
        {
            if (AGSInputItem == null)
            {
                ClearScannerData();
                ClearCurveViewer();
                return;
            }

            if (AGSInputItem.GetItemType == PathItem.ItemType.File)
            {
                //Setup the scanner so the grid view updates properly.
                CurrentScannerGroup = string.Empty;
                AGSInputItem.Setup();
                var scanner = AGSInputItem.Scanner;
                // Drives the elevation-related controls: true when the read settings name an
                // elevation column.
                LOCAGlExists = AGSInputItem.ReadSettings.ZColumn != AGSLocationCoordinates.Z_COLUMN.NONE;
                ScanLogText = CreateScanLogText(AGSInputItem);
                var groupnames = scanner.GroupNames();
                if (groupnames.Count == 0) return;

                if (groupnames.IndexOf("LOCA") != -1)
                {
                    var agsTable = scanner.GroupRows("LOCA");
                    // One list entry per value in the LOCA_ID column, in row order; a LOCA_ID
                    // repeated in the file gives repeated entries.
                    var items = agsTable.GetDataColumn("LOCA_ID")
                        .Select(id => new AGSListViewItem(id))
                        .ToList();
                    ScannerLOCAIds = items;
                    CurrentTable = agsTable;
                    // Paging over the full LOCA table; CurrentScannerGroupChanged later replaces
                    // this paginator with one sized to the filtered rows.
                    paginator = new Paginator(GroupPageSize, agsTable.DataLines.Count());
                    CurrentScannerGroup = "LOCA";
                }
                else
                {
                    // groupnames[0] is taken before the sort below, so the first name as returned
                    // by the scanner is shown while the picker lists names alphabetically.
                    var groupname = groupnames[0];
                    CurrentTable = scanner.GroupRows(groupname);
                    paginator = new Paginator(GroupPageSize, CurrentTable.DataLines.Count());
                    CurrentScannerGroup = groupname;
                }

                groupnames.Sort();
                AGSScannerGroupNames = groupnames;
                // Checks every LOCA_ID so the first view shows all rows; this call also re-filters
                // and renders the current group.
                AllScannerLocaIdsChecked = true;
                UpdateFromCheckedAllScannerLocaIds();
                CurrentScannerGroupChanged();
                // Brings the UI sign rule in line with the selected file's stored sign op.
                UpdateSignRuleFromReadSettings();
            }

            if (AGSInputItem.GetItemType == PathItem.ItemType.Layer)
            {
                // Layer items have no scanner to show, so the view is emptied.
                ClearScannerData();
            }

            NotifyPropertyChanged(() => ScannerIsEnabled);
            NotifyPropertyChanged(() => LogViewerIsEnabled);
            NotifyPropertyChanged(() => AGSInputItem);
        }

        /// <summary>
        /// Note: It is assumed CurrentTable is IN SYNC with CurrentScannerGroup. 
        /// </summary>
        public void PageChanged()
        {
            // Renders one page of CurrentTable as aligned text. Column widths come from the
            // heading, unit, type and all data lines, not only the page, so columns keep their
            // width when paging. In the LOCA group the elevation column is shown with the chosen
            // sign op applied; header lines are never sign-adjusted. Needs a selected item for its
            // ReadSettings.
            var groupname = CurrentScannerGroup;
            var agsTable = CurrentTable;
            var zOp = AGSInputItem.ReadSettings.ZSignOp;
            var subscriberCol = AGSInputItem.ReadSettings.ZColumn;
            var headers = agsTable.Headers;
            var signColumn = -1;
            // signColumn stays -1 outside LOCA or with no elevation column, which PadLine treats
            // as no column to adjust.
            if (groupname == "LOCA" && (subscriberCol == AGSLocationCoordinates.Z_COLUMN.LOCA_GL))
            {
                signColumn = headers.IndexOf("LOCA_GL");
            }

            if (groupname == "LOCA" && (subscriberCol == AGSLocationCoordinates.Z_COLUMN.LOCA_LOCZ))
            {
                signColumn = headers.IndexOf("LOCA_LOCZ");
            }

            var pageRange = paginator.GetCurrentPageRange();
            var lines = new List<string>() { };
            var unitline = agsTable.UnitLine;
            var typeline = agsTable.TypeLine;
            var groupline = agsTable.GroupLine;
            var rows = CurrentTable.GetLineNumberedDataRows(pageRange.Item1, pageRange.Item2);
            var colWidthCheckData = new List<string> { agsTable.HeadingLine, unitline, typeline };
            colWidthCheckData.AddRange(agsTable.DataLines);
            var maxColumnWidths = CalculateMaxColumnWidths(colWidthCheckData);
            var liners = new AGSLineSplitter();
            // Line numbers count GROUP, HEADING, UNIT and TYPE before the data. Example:
            // TableLineNumberOffset 120 puts GROUP on 120, TYPE on 123 and the first data row on
            // 124 when the page starts at index 0; this value is used when the page has no rows.
            var maxLineNumber = agsTable.TableLineNumberOffset + 4 + pageRange.Item1;
            if (rows.Count > 0)
            {
                maxLineNumber = rows.Last().linenumber;
            }

            // The last line number on the page sets the gutter width; header numbers are smaller,
            // so they fit. Example: last row 1005 gives four digits, so header number 120 is
            // padded to four characters.
            var maxLineNumberDigits = maxLineNumber.ToString().Length;
            foreach (var r in rows)
            {
                var ln = r.linenumber;
                var newline = PadLine(r.row, maxColumnWidths, liners, signColumn, zOp);
                if (ShowLineNumbers)
                    newline = WordPadder.PadWord(ln.ToString(), maxLineNumberDigits) + " " + newline;
                lines.Add(newline);
                ln += 1;
            }

            // Without numbering the header lines are only padded; with numbering each gets offset,
            // offset+1, offset+2 or offset+3 as its prefix.
            if (ShowLineNumbers == false)
            {
                EditorContentGroupLabel = PadLine(groupline, maxColumnWidths, -1, AGSLocationCoordinates.Z_SIGN_OP.NO_OP);
                EditorContentHeading = PadLine(agsTable.HeadingLine, maxColumnWidths, -1,
                    AGSLocationCoordinates.Z_SIGN_OP.NO_OP);
                EditorContentUnit = PadLine(unitline, maxColumnWidths, -1, AGSLocationCoordinates.Z_SIGN_OP.NO_OP);
                EditorContentType = PadLine(typeline, maxColumnWidths, -1, AGSLocationCoordinates.Z_SIGN_OP.NO_OP);
            }

            if (ShowLineNumbers)
            {
                var lineno = agsTable.TableLineNumberOffset.ToString();
                lineno = WordPadder.PadWord(lineno, maxLineNumberDigits);
                var label = PadLine(groupline, maxColumnWidths, -1, AGSLocationCoordinates.Z_SIGN_OP.NO_OP);
                EditorContentGroupLabel = $"{lineno} {label}";
                lineno = (agsTable.TableLineNumberOffset + 1).ToString();
                lineno = WordPadder.PadWord(lineno, maxLineNumberDigits);
                var heading = PadLine(agsTable.HeadingLine, maxColumnWidths, -1,
                    AGSLocationCoordinates.Z_SIGN_OP.NO_OP);
                EditorContentHeading = $"{lineno} {heading}";
                lineno = (agsTable.TableLineNumberOffset + 2).ToString();
                lineno = WordPadder.PadWord(lineno, maxLineNumberDigits);
                var unit = PadLine(unitline, maxColumnWidths, -1, AGSLocationCoordinates.Z_SIGN_OP.NO_OP);
                EditorContentUnit = $"{lineno} {unit}";
                lineno = (agsTable.TableLineNumberOffset + 3).ToString();
                lineno = WordPadder.PadWord(lineno, maxLineNumberDigits);
                var type = PadLine(typeline, maxColumnWidths, -1, AGSLocationCoordinates.Z_SIGN_OP.NO_OP);
                EditorContentType = $"{lineno} {type}";
            }

            // The heading is repeated as the first line of the data text, so the block starts with
            // column names even though EditorContentHeading is also a bound property of its own.
            lines.Insert(0, EditorContentHeading);
            var paddedlines = lines;


            var paddedData = string.Join('\n', paddedlines);
            CurrentGroupData = paddedData;
        }

        private List<AGSListViewItem> GetCheckedLocaIds()
        {
            return ScannerLOCAIds.Where(item => item.IsChecked == true).ToList();
        }

        /// <summary>
        /// Reloads the displayed group from the selected file's scanner, unfiltered, then keeps
        /// only rows with a checked LOCA_ID when the group has that column. A new paginator sized
        /// to the result resets paging, and PageChanged renders it. Requires a selected file item.
        /// </summary>
        public void CurrentScannerGroupChanged()
        {
            var checkedLocaIds = GetCheckedLocaIds();
            var groupname = CurrentScannerGroup;
            var readgroup = AGSInputItem.Scanner.GroupRows(groupname);
            if (readgroup.HeaderExists("LOCA_ID"))
            {
                // The checked names are passed to WhereLocaIdMatches, whose result becomes the
                // table that CurrentTable shows.
                var filterids = ScannerLOCAIds.Where(i => i.IsChecked == true).ToList().Select(i => i.Name).ToList();
                readgroup = readgroup.WhereLocaIdMatches(filterids);
                LocaIDListViewEnabled = true;
            }
            else
            {
                LocaIDListViewEnabled = false;
            }

            CurrentTable = readgroup;
            paginator = new Paginator(GroupPageSize, readgroup.DataLines.Count());
            PageChanged();
        }

        /// <summary>
        /// Takes the column count from the first line and records the longest token per column.
        /// Shorter lines are padded with empty tokens; extra tokens on longer lines are ignored.
        /// Example: token lengths (7, 7), (4) and (4, 3) give widths [7, 7], the single token being
        /// padded with an empty one.
        /// </summary>
        private static int[] CalculateMaxColumnWidths(List<string> lines)
        {
            var splitter = new AGSLineSplitter();
            var firstline = lines[0];
            var newlist = splitter.SplitLine(firstline);
            var numcols = newlist.Count;
            var colWidths = new int[numcols];
            Array.Fill(colWidths, 0);
            foreach (var l in lines)
            {
                var ns = splitter.SplitLine(l);

                if (ns.Count < numcols)
                {
                    string[] blanks = new string[numcols - ns.Count];
                    Array.Fill(blanks, string.Empty);
                    ns.AddRange(blanks);
                }

                var lengths = ns.Select(s => s.Length).ToArray();
                for (int i = 0; i < numcols; i++)
                {
                    colWidths[i] = System.Math.Max(colWidths[i], lengths[i]);
                }
            }

            return colWidths;
        }

        /// <summary>
        /// Same idea for a whole table: the column count comes from the heading and the first line
        /// of Lines() is dropped before measuring. Unlike the list overload, rows are not padded,
        /// so each line must have at least as many tokens as the heading.
        /// </summary>
        private static int[] CalculateMaxColumnWidths(AGSTableLines agsTable)
        {
            var splitter = new AGSLineSplitter();
            var firstline = agsTable.HeadingLine;
            var newlist = splitter.SplitLine(firstline);
            var numcols = newlist.Count;
            var colWidths = new int[numcols];
            Array.Fill(colWidths, 0);
            var lines = agsTable.Lines();
            lines.RemoveAt(0);
            foreach (var l in lines)
            {
                var ns = splitter.SplitLine(l);
                var lengths = ns.Select(s => s.Length).ToArray();
                for (int i = 0; i < numcols; i++)
                {
                    colWidths[i] = System.Math.Max(colWidths[i], lengths[i]);
                }
            }

            return colWidths;
        }

        /// <summary>
        /// Pads each token with trailing spaces to its column width and joins the tokens with
        /// single spaces; a token longer than its width is kept whole. maxColumnWidths needs an
        /// entry for every token in the line.
        /// </summary>
        public static string PadLine(string line, int[] maxColumnWidths, AGSLineSplitter linesplitter, int signColumn,
            AGSLocationCoordinates.Z_SIGN_OP zOp)
        {
            var formatprovider = System.Globalization.NumberFormatInfo.InvariantInfo;
            // AGS requirement: quoted substrings are outside scope, do not parse embedded quotes etc.
            var splits = linesplitter.SplitLine(line);
            var numcols = splits.Count;
            for (int i = 0; i < numcols; i++)
            {
                var substr = splits[i];
                // The token at signColumn is rewritten only when a sign op is set and it parses
                // under invariant culture, then re-printed invariantly. Example: "12.50" with FLIP
                // becomes "-12.5". NumberStyles.Any also accepts thousands separators, so "1,234"
                // is read as 1234 and written back as "-1234".
                if (i == signColumn && zOp != AGSLocationCoordinates.Z_SIGN_OP.NO_OP &&
                    double.TryParse(substr, NumberStyles.Any, formatprovider, out var dvalue))
                {
                    if (zOp == AGSLocationCoordinates.Z_SIGN_OP.FLIP)
                    {
                        dvalue = dvalue * -1.0;
                    }

                    if (zOp == AGSLocationCoordinates.Z_SIGN_OP.SET_NEGATIVE)
                    {
                        dvalue = -System.Math.Abs(dvalue);
                    }

                    if (zOp == AGSLocationCoordinates.Z_SIGN_OP.SET_POSITIVE)
                    {
                        dvalue = System.Math.Abs(dvalue);
                    }

                    substr = dvalue.ToString(formatprovider);
                }

                var wordlength = substr.Length;
                var colwidth = maxColumnWidths[i];
                var pad = colwidth - wordlength;
                var blanks = new String(' ', System.Math.Max(0, pad));
                splits[i] = substr + blanks;
            }

            return String.Join(' ', splits);
        }

        /// <summary>
        /// Convenience overload used for header lines; it creates its own splitter.
        /// </summary>
        private static string PadLine(string line, int[] maxColumnWidths, int signColumn,
            AGSLocationCoordinates.Z_SIGN_OP zOp)
        {
            var linesplitter = new AGSLineSplitter();
            return PadLine(line, maxColumnWidths, linesplitter, signColumn, zOp);
        }

        /// <summary>
        /// Paths are compared with ordinal string equality, so the same file under a different
        /// letter case counts as a new item.
        /// </summary>
        private bool PathItemExists(string path)
        {
            return AGSInputItems.Count(existingItem => existingItem.Path == path) > 0;
        }

        private bool PathItemExists(PathItem item)
        {
            return AGSInputItems.Count(existingItem => existingItem.Path == item.Path) > 0;
        }

        /// <summary>
        /// Adds files picked in the dialog; only an explicit false result cancels. Paths already
        /// listed are dropped, and the rest become items with the dialog's spatial reference and
        /// the shared AGS 4.1.1 dictionary reader, appended through a new list. Runs on the UI
        /// thread, unlike the folder variant.
        /// </summary>
        private void BrowseAGSFile()
        {
            var dialog = new BrowseAGSFileDialog();
            dialog.Owner = Application.Current.MainWindow;
            var success = dialog.ShowDialog();
            if (success == false) return;
            var filenames = dialog.Filenames;
            // Remove filenames already in input list
            filenames = filenames.Where(item => !PathItemExists(item)).ToArray();
            if (filenames.Length == 0) return;
            var sref = dialog.SREF;
            var items = filenames.Select(filename => PathItem.FromFilePath(filename, sref)).ToList();
            foreach (var item in items)
            {
                item.dict_VERSION_4_1_1_reader = dict_VERSION_4_1_1_reader;
            }

            {
                var newPathItems = new List<PathItem>(AGSInputItems);
                newPathItems.AddRange(items);
                AGSInputItems = newPathItems;
            }
        }

        private bool CanBrowseAGSFile()
        {
            return true;
        }

        /// <summary>
        /// async void command handler: finds AGS files under the chosen folder through
        /// AGSFileFinder, drops paths already listed, and builds the items on QueuedTask. Errors go
        /// to the scan log and the logger, and the finally block balances the progress counter even
        /// when item creation fails.
        /// </summary>
        private async void BrowseAGSFolder()
        {
            var dialog = new BrowseAGSFolderDialog();
            dialog.Owner = Application.Current.MainWindow;
            var success = dialog.ShowDialog();
            if (success == false) return;
            var folder = dialog.FileName;
            var sref = dialog.SREF;
            // Find all *.ags files in folder selected

            var filenames = AGSFileFinder.FindFiles(folder);
            filenames = filenames.Where(item => !PathItemExists(item)).ToList(); // Remove filenames already added

            // Returning here, before the progress counter is raised, needs no matching decrement.
            if (filenames.Count == 0) return;
            SetProgressVisibility(true);
            try
            {
                await QueuedTask.Run(() =>
                {
                    var items = filenames.Select(filename => PathItem.FromFilePath(filename, sref)).ToList();
                    foreach (var item in items)
                    {
                        item.dict_VERSION_4_1_1_reader = dict_VERSION_4_1_1_reader;
                    }

                    {
                        var newPathItems = new List<PathItem>(AGSInputItems);
                        newPathItems.AddRange(items);
                        AGSInputItems = newPathItems;
                    }
                });
            }
            catch (Exception ex)
            {
                ScanLogText = $"Folder browse failed: {ex.Message}";
                _logger?.LogError(ex, "BrowseAGSFolder failed for {Folder}", folder);
            }
            finally
            {
                SetProgressVisibility(false);
            }
        }

        private bool CanBrowseAGSFolder()
        {
            return true;
        }

        /// <summary>
        /// Builds the summary shown after ScanAll. Reads PathItem.ScanState and
        /// ScanMessages only.
        /// </summary>
        private string BuildScanAllSummaryText(List<PathItem> scannedItems)
        {
            // Example: five files with three OK, one warning and one error give "Scan completed. 3
            // of 5 files passed.", then the error section and then the warning section. Items
            // still unscanned count in the total but appear in no section.
            var okCount = scannedItems.Count(i => i.ScanState == PathItem.SCAN_STATE.SCAN_OK);
            var warningItems = scannedItems.Where(i => i.ScanState == PathItem.SCAN_STATE.SCAN_WARNING).ToList();
            var errorItems = scannedItems.Where(i => i.ScanState == PathItem.SCAN_STATE.SCAN_ERROR).ToList();

            var lines = new List<string>
            {
                $"Scan completed. {okCount} of {scannedItems.Count} files passed."
            };

            if (errorItems.Count > 0)
            {
                lines.Add("");
                lines.Add($"{errorItems.Count} file(s) have errors (will not be imported):");
                lines.Add("");
                AppendItemsWithMessages(lines, errorItems);
            }

            if (warningItems.Count > 0)
            {
                lines.Add("");
                lines.Add($"{warningItems.Count} file(s) have warnings (importable):");
                lines.Add("");
                AppendItemsWithMessages(lines, warningItems);
            }

            return string.Join('\n', lines);
        }

        /// <summary>
        /// Each file is listed by file name with its messages indented below and a blank line
        /// after.
        /// </summary>
        private static void AppendItemsWithMessages(List<string> lines, List<PathItem> items)
        {
            foreach (var item in items)
            {
                lines.Add("  " + Path.GetFileName(item.Path));
                foreach (var msg in item.ScanMessages)
                    lines.Add("    - " + msg);
                lines.Add("");
            }
        }

        /// <summary>
        /// Heading line plus an underline of equal length: Regex "." replaces every character with
        /// "=", so "Scan results for a.ags" (22 characters) gets 22 "=". States are tested as OK,
        /// warning, then error; any other state reports "Not scanned.".
        /// </summary>
        public static string CreateScanLogText(PathItem item)
        {
            var path = item.Path;
            var pascanText = "=========================================================";
            string topLine = "Scan results for " + path;
            pascanText = Regex.Replace(topLine, ".", "=");
            var lines = new List<string> { topLine, pascanText };
            if (item.ScanState == PathItem.SCAN_STATE.SCAN_OK)
            {
                lines.Add("OK");
                return String.Join('\n', lines);
            }

            if (item.ScanState == PathItem.SCAN_STATE.SCAN_WARNING)
            {
                lines.Add("Warning (importable):");
                lines.AddRange(item.ScanMessages);
                return String.Join('\n', lines);
            }

            if (item.ScanState == PathItem.SCAN_STATE.SCAN_ERROR)
            {
                lines.Add("Error (cannot import):");
                lines.AddRange(item.ScanMessages);
                return String.Join('\n', lines);
            }

            lines.Add("Not scanned.");
            return String.Join('\n', lines);
        }

        /// <summary>
        /// Scans only file items that have never been scanned; layer items and earlier results are
        /// left alone, so the summary covers this batch only. With nothing to scan the summary
        /// reads "Scan completed. 0 of 0 files passed.".
        /// </summary>
        public async void ScanAll()
        {
            var items = AGSInputItems
                .Where(item => item.GetItemType == PathItem.ItemType.File && item.ScanState == PathItem.SCAN_STATE.NO_SCAN)
                .ToList();

            SetProgressVisibility(true);
            ScanLogText = $"Scanning {items.Count} logs, please wait...";
            try
            {
                await QueuedTask.Run(() => ScanWorker(items));
                NotifyPropertyChanged(() => ScannerIsEnabled);
                NotifyPropertyChanged(() => LogViewerIsEnabled);
                ScanLogText = BuildScanAllSummaryText(items);
            }
            catch (Exception ex)
            {
                ScanLogText = $"Scan failed: {ex.Message}";
                _logger?.LogError(ex, "ScanAll failed");
            }
            finally
            {
                SetProgressVisibility(false);
            }
        }

        /// <summary>
        /// Enabled whenever the list is non-empty, even if every file is already scanned; ScanAll
        /// then scans nothing.
        /// </summary>
        public bool CanScanAll()
        {
            return AGSInputItems.Count > 0;
        }

        /// <summary>
        /// Checked file items that the scan marked importable; the import and the merged save both
        /// start from this list.
        /// </summary>
        private List<PathItem> CheckedImportableFiles()
        {
            return AGSInputItems
                .Where(i => i.IsCheckedForImport && i.GetItemType == PathItem.ItemType.File && i.IsImportable)
                .ToList();
        }

        public bool CanExecuteSaveMergedAGSCommand()
        {
            // Counts checked items of any type and scan state, so the button can be enabled with
            // files that will not qualify; the execute method re-filters and reports. Example: two
            // checked, one unscanned: enabled, then "only 1 of the checked files qualify".
            return AGSInputItems.Count(i => i.IsCheckedForImport) >= 2;
        }

        /// <summary>
        /// Merges two or more checked, scanned files into one AGS file: precheck for conflicts, ask
        /// for a target path, combine the scanners, write, and report the time taken. A failed
        /// precheck opens the conflict report and writes nothing.
        /// </summary>
        public async void ExecuteSaveMergedAGSCommand()
        {
            SetProgressVisibility(true);
            try
            {
                var files = CheckedImportableFiles();
                if (files.Count < 2)
                {
                    ScanLogText = $"Need at least 2 successfully scanned files to merge; only {files.Count} of the checked files qualify.";
                    return;
                }

                ScanLogText = "Validating selection...";
                var precheck = await new MergedImportPrecheck().ValidateAsync(files);
                if (!precheck.IsValid)
                {
                    SetProgressVisibility(false);
                    var window = new ConflictReportWindow();
                    window.Owner = Application.Current.MainWindow;
                    window.Show(precheck);
                    return;
                }

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "AGS files (*.ags)|*.ags|All files (*.*)|*.*",
                    DefaultExt = "ags",
                    Title = "Save merged AGS"
                };
                // Cancelling the save dialog returns without writing; the finally block still
                // hides progress.
                if (dlg.ShowDialog() != true) return;

                ScanLogText = "Writing merged AGS...";
                // The scanners and paths are passed as parallel lists in the same file order;
                // ReadGroups runs before the writer and GroupNames use the merged scanner.
                var merged = new MergedAGSScanner(
                    files.Select(f => f.Scanner).ToList(),
                    files.Select(f => f.Path).ToList());
                merged.ReadGroups();
                var watch = System.Diagnostics.Stopwatch.StartNew();
                await new AGSFileWriter().WriteAsync(merged, dlg.FileName);
                watch.Stop();

                var groupCount = merged.GroupNames().Count;
                // Elapsed milliseconds become seconds with one decimal: 2340 ms prints as 2.3
                // seconds.
                var summary = $"Saved merged AGS to {dlg.FileName} — {files.Count} files, {groupCount} groups, {watch.ElapsedMilliseconds / 1000.0:F1} seconds.";
                _logger.LogInformation(summary);
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(summary);
            }
            catch (Exception ex)
            {
                ScanLogText = "Save merged AGS failed: " + ex.Message;
                _logger?.LogError(ex, "Save merged AGS failed");
            }
            finally
            {
                SetProgressVisibility(false);
            }
        }

        /// <summary>
        /// Scans the selected file when it has not been scanned, then shows its scan log and
        /// reloads the scanner view. The guards match CanScanSelected.
        /// </summary>
        public async void ScanSelected()
        {
            var item = AGSInputItem;
            if (item == null) return;
            if (item.GetItemType != PathItem.ItemType.File) return;
            if (item.ScanState != PathItem.SCAN_STATE.NO_SCAN) return;
            try
            {
                ScanLogText = "Scanning, please wait...";
                await Scan(item);
                item.Setup();
                ScanLogText = CreateScanLogText(item);
                UpdateFromSelectedInputItem();
            }
            catch (Exception ex)
            {
                // Scan skips its own decrement when the scan throws, so the decrement is made
                // here.
                SetProgressVisibility(false);
                ScanLogText = "Scan failed for " + item.Name + ": " + ex.Message;
                _logger?.LogError(
                    ex,
                    "ScanSelected failed for {Path}",
                    item.Path);
            }
        }

        public bool CanScanSelected()
        {
            var item = AGSInputItem;
            return item != null && item.GetItemType == PathItem.ItemType.File && item.ScanState == PathItem.SCAN_STATE.NO_SCAN;
        }

        /// <summary>
        /// Removes the selected item by reference and clears the selection and log;
        /// UpdateFromSelectedInputItem then empties the scanner view. Removing a layer item does
        /// not touch the layer in the map.
        /// </summary>
        public void RemoveSelected()
        {
            var item = AGSInputItem;
            if (item == null) return;
            var newPathItems = new List<PathItem>(AGSInputItems);
            newPathItems.Remove(item);
            AGSInputItems = newPathItems;
            AGSInputItem = null;
            ScanLogText = string.Empty;
            UpdateFromSelectedInputItem();
        }

        public bool CanRemoveSelected()
        {
            return AGSInputItem != null;
        }

        /// <summary>
        /// Empties the list and the scanner view; an already empty list returns at once.
        /// </summary>
        public void ClearAll()
        {
            if (AGSInputItems.Count == 0) return;
            AGSInputItems = new List<PathItem>();
            AGSInputItem = null;
            ScanLogText = string.Empty;
            UpdateFromSelectedInputItem();
        }

        public bool CanClearAll()
        {
            return AGSInputItems.Count > 0;
        }

        /// <summary>
        /// Each paging command moves the paginator and re-renders through PageChanged.
        /// </summary>
        private void ExecuteNextPageInGroupCommand()
        {
            paginator.NextPage();
            PageChanged();
        }

        private bool CanNextPageInGroupCommand()
        {
            return paginator.CanNextPage();
        }

        private void ExecutePreviousPageInGroupCommand()
        {
            paginator.PreviousPage();
            PageChanged();
        }

        private bool CanPreviousPageInGroupCommand()
        {
            return paginator.CanPreviousPage();
        }

        private void ExecuteFirstPageInGroupCommand()
        {
            paginator.GotoFirstPage();
            PageChanged();
        }

        private void ExecuteLastPageInGroupCommand()
        {
            paginator.GotoLastPage();
            PageChanged();
        }

        /// <summary>
        /// To be used within QueuedTask.Run
        /// </summary>
        /// <param name="agsTable"></param>
        /// <param name="dc"></param>
        private static ShapeDescription CreateShapeDescription(AGSTableLines agsTable,
            (string, string) dc,
            SpatialReference sref)
        {
            // Chooses the geometry for a group from its depth columns with data: top and base give
            // a multipoint of two 3D points, top alone gives a point, and anything else gives
            // null. Z values are kept and M values are not.
            var HasM = false;
            var HasZ = true;
            if (dc.Item1 != null && dc.Item2 != null)
            {
                return new ShapeDescription(ArcGIS.Core.Geometry.GeometryType.Multipoint, sref)
                {
                    HasM = HasM,
                    HasZ = HasZ
                };
            }

            if (dc.Item1 != null && dc.Item2 == null)
            {
                return new ShapeDescription(ArcGIS.Core.Geometry.GeometryType.Point, sref)
                {
                    HasM = HasM,
                    HasZ = HasZ
                };
            }

            return null;
        }


        /// <summary>
        /// Bound to the UI; set from the selected file's read settings in
        /// UpdateFromSelectedInputItem.
        /// </summary>
        private bool locaGLExists = true;

        public bool LOCAGlExists
        {
            get { return locaGLExists; }
            set
            {
                locaGLExists = value;
                NotifyPropertyChanged(() => LOCAGlExists);
            }
        }

        /// <summary>
        /// async void import command. Picks the files, asks once about rows with missing fields,
        /// shows the import settings dialog, stores the chosen sign op on every file, then imports
        /// either one merged set or each file in turn and reports totals. Failures land in the scan
        /// log, and pending project edits are discarded.
        /// </summary>
        private async void ExecuteImportCommand()
        {
            try
            {
                // Resolve the list of files to import:
                //   - If 1+ files are checked in the AGS file list, import those
                //     (must all be scanned — CanExecuteImportCommand enforces this).
                //   - Otherwise, fall back to AGSInputItem (single-file workflow).
                var checkedFiles = CheckedImportableFiles();
                var files = checkedFiles;
                if (files.Count == 0 && AGSInputItem != null && AGSInputItem.IsImportable)
                    files = new List<PathItem> { AGSInputItem };
                if (files.Count == 0)
                {
                    ScanLogText = "No scanned files selected for import.";
                    return;
                }

                // Pre-import confirmation: any rows that fail strict AGS 4.1.1
                // per-row field-count validation get hard-skipped at write time.
                // If the user has any such rows we ask once for the whole import
                // including them.
                var filesWithMissing = files
                    .Where(f => f.MissingFieldRows.Count > 0)
                    .ToList();
                if (filesWithMissing.Count > 0)
                {
                    // Cancelling here happens before any dialog or progress indicator, so nothing
                    // has been written yet.
                    var prompt = BuildMissingFieldRowsPrompt(filesWithMissing);
                    var proceed = Cyvelio.UI.ConfirmAction.ShowConfirmationDialog(
                        prompt,
                        "AGS import — rows with missing fields");
                    if (!proceed)
                    {
                        ScanLogText = "Import cancelled (missing-field rows present).";
                        return;
                    }
                }

                // Merge is offered only with two or more files; a single file is imported on its
                // own.
                var multi = files.Count >= 2;
                var suggestedPrefix = AGSPrefixDeriver.Suggest(files.Select(f => f.Path).ToList());
                // The first file's read settings seed the dialog's elevation column and sign op
                // for the whole batch.
                AGSReadSettings proReadSettings = files[0].ReadSettings;

                // LOCA_GL / LOCA_LOCZ pre-reading.
                var locaProbeResults = files
                    .Select(f => LocaElevationProbe.Probe(f.Scanner, f.ReadSettings.ZColumn))
                    .ToList();
                // Each file is probed with its own elevation column, and the results are folded
                // into one summary for the settings dialog.
                var locaProbe = LocaElevationProbe.Aggregate(locaProbeResults);

                AGSImportSettingsWindow proWin = new AGSImportSettingsWindow(
                    proReadSettings.ZColumn,
                    suggestedPrefix,
                    multi,
                    locaProbe,
                    proReadSettings.ZSignOp);
                proWin.Owner = Application.Current.MainWindow;
                if (proWin.ShowDialog() == false) return;
                // The chosen geodatabase path is turned into a Uri for each Geodatabase connection
                // in ExecuteImportTask.
                var gdbPath = proWin.SelectedDatabaseItem.Path;
                var zOp = proWin.ChosenZSignOp;

                // Persist the chosen sign op into each file's ReadSettings so the
                // scanner view and any subsequent re-import see the same value.
                foreach (var f in files)
                    f.ReadSettings.ZSignOp = zOp;
                // Keeps the UI sign rule in line with the value just stored.
                UpdateSignRuleFromReadSettings();


                // Maps the dialog's index to a rule; an index outside 0 to 2 falls back to
                // cancelling.
                var missingXYRule = proWin.MissingXYCoordsRule switch
                {
                    0 => IMPORT_RULE.CANCEL_IMPORT,
                    1 => IMPORT_RULE.SET_TO_ZERO,
                    2 => IMPORT_RULE.SKIP_LOCA,
                    _ => IMPORT_RULE.CANCEL_IMPORT,
                };

                SetProgressVisibility(true);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // The log is cleared at the start of this import.
                ScanLogText = string.Empty;
                AppendLog($"Starting AGS import - {files.Count} files");
                // ExecuteImportTask adds each call's row total, so resetting here makes the
                // summary cover this run only.
                _lastImportLineTotal = 0;
                var importOk = true;
                int tableCount;
                // Merge mode: a conflict precheck, then one merged scanner built with each file's
                // missing-field skip sets, imported once under the prefix from the dialog.
                // tableCount is the merged group count.
                if (multi && proWin.IsMergeMode)
                {
                    AppendLog($"Validating {files.Count} files...");
                    var precheck = await new MergedImportPrecheck().ValidateAsync(files);
                    if (!precheck.IsValid)
                    {
                        SetProgressVisibility(false);
                        var window = new ConflictReportWindow();
                        window.Owner = Application.Current.MainWindow;
                        window.Show(precheck);
                        return;
                    }
                    AppendLog($"Merging {files.Count} files...");
                    // Skip sets are built per file, in the same order as the scanners and paths,
                    // since row indices belong to each source file.
                    var skipsPerFileMerged = files
                        .Select(BuildSkipsByGroup)
                        .ToList();
                    var merged = new MergedAGSScanner(
                        files.Select(f => f.Scanner).ToList(),
                        files.Select(f => f.Path).ToList(),
                        skipsPerFileMerged);
                    merged.ReadGroups();
                    // files[0] supplies the path, spatial reference and the X,Y and elevation
                    // column choices for the whole merged import.
                    importOk = await ExecuteImportTask(
                        files[0], merged, gdbPath, zOp, missingXYRule,
                        tablePrefix: proWin.TablePrefix);
                    tableCount = merged.GroupNames().Count;
                }
                else
                {
                    // Separate mode: each file is imported on its own with a prefix from its file
                    // name, its own skip sets and a status prefix naming it. The batch stops at
                    // the first failure. Example: two files with 5 and 7 groups give tableCount
                    // 12.
                    tableCount = 0;
                    for (int fi = 0; fi < files.Count; fi++)
                    {
                        var f = files[fi];
                        var fname = Path.GetFileName(f.Path);
                        var statusPrefix = $"File {fi + 1} of {files.Count} - {fname} - ";
                        AppendLog($"File {fi + 1} of {files.Count} - {fname}");
                        var ok = await ExecuteImportTask(
                            f, f.Scanner, gdbPath, zOp, missingXYRule,
                            tablePrefix: null,
                            skipsByGroup: BuildSkipsByGroup(f),
                            statusPrefix: statusPrefix);
                        if (!ok)
                        {
                            importOk = false;
                            // The failing file is logged and the loop breaks, so later files are
                            // not attempted.
                            _logger.LogError("Import failed for " + f.Path + "; aborting batch.");
                            break;
                        }
                        tableCount += f.Scanner.GroupNames().Count;
                    }
                }

                watch.Stop();
                SetProgressVisibility(false);
                if (importOk)
                {
                    var mode = multi && proWin.IsMergeMode ? "merged" : "separate";
                    // Lines is the sum of group row counts including skipped rows; Skipped lines
                    // counts only missing-field rows, not cascade-skipped or depth-skipped ones.
                    var totalLines = _lastImportLineTotal;
                    var totalSkippedLines = files.Sum(f => f.MissingFieldRows.Count);
                    var duration = watch.ElapsedMilliseconds / 1000.0;
                    var skippedFilesForLog = files
                        .Where(f => f.MissingFieldRows.Count > 0)
                        .Select(f => (Path.GetFileName(f.Path), f.MissingFieldRows.Count))
                        .ToList();
                    var logText = string.Join('\n', new[]
                    {
                        "AGS import complete",
                        "  Mode:          " + mode,
                        $"  Files:         {files.Count}",
                        $"  Tables:        {tableCount}",
                        $"  Lines:         {totalLines}",
                        $"  Skipped lines: {totalSkippedLines}",
                        $"  Duration:      {duration:F1} s",
                    });
                    _logger.LogInformation(logText);
                    // The completion window also gets, per file, the count of missing-field rows
                    // that were skipped.
                    var window = new AGSImportCompleteWindow(
                        mode, files.Count, tableCount, totalLines, totalSkippedLines, duration, skippedFilesForLog);
                    window.Owner = Application.Current.MainWindow;
                    window.ShowDialog();
                }
                else
                {
                    // Details of the failure are in the logger, not in this message.
                    ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("There were errors during AGS import; please see message log.");
                }
            }
            catch (Exception ex)
            {
                ScanLogText = "Import failed: " + ex.Message;
                _logger?.LogError(ex, "ExecuteImportCommand failed");
                // Ensure pending ArcGIS Pro edits are discarded so the .gdb.lock
                // is released and subsequent imports can proceed.
                try
                {
                    if (Project.Current?.HasEdits == true)
                    {
                        await Project.Current.DiscardEditsAsync();
                    }
                }
                catch (Exception cleanupEx)
                {
                    _logger?.LogError(cleanupEx, "Failed to discard pending edits in ExecuteImportCommand catch");
                }
            }
            finally
            {
                SetProgressVisibility(false);
            }
        }

        /// <summary>
        /// Disposable wrapper that discards any pending ArcGIS Pro edit session on
        /// Dispose unless <see cref="MarkSucceeded"/> was called, so that a failed
        /// import does not leave edits queued against the .gdb.
        /// </summary>
        private sealed class EditSessionDiscardGuard : System.IAsyncDisposable
        {
            private readonly ILogger _logger;
            private bool _succeeded;

            public EditSessionDiscardGuard(ILogger logger)
            {
                _logger = logger;
            }

            public void MarkSucceeded() => _succeeded = true;

            public async System.Threading.Tasks.ValueTask DisposeAsync()
            {
                // A successful save leaves nothing to discard.
                if (_succeeded) return;
                try
                {
                    // The discard is project-wide: it drops every pending edit in the project, not
                    // only those of this import.
                    if (Project.Current?.HasEdits == true)
                    {
                        var ok = await Project.Current.DiscardEditsAsync();
                        if (!ok)
                        {
                            _logger?.LogError("DiscardEditsAsync returned false after failed AGS import; gdb may still be locked.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Exception while discarding pending edits after AGS import failure");
                }
            }
        }

        // --- Import-task helpers and nested record types ---------------------


        /// <summary>
        /// Composes the pre-import confirmation prompt that warns the user how
        /// many rows in the source AGS files have FEWER values than the
        /// HEADING declares (violating AGS 4.1.1 fixed-header alignment) and
        /// will be hard-skipped to avoid data going into wrong columns. Yes
        /// proceeds with the skip; No cancels the entire import cleanly.
        /// </summary>
        private static string BuildMissingFieldRowsPrompt(List<PathItem> filesWithMissing)
        {
            // Total flagged rows across all files, used in the first line of the prompt.
            int total = filesWithMissing.Sum(f => f.MissingFieldRows.Count);
            var lines = new List<string>
            {
                $"{filesWithMissing.Count} file(s) have {total} row(s) with FEWER values than the HEADING declares:",
                "",
            };
            foreach (var f in filesWithMissing)
            {
                lines.Add($"  {Path.GetFileName(f.Path)}");
                var byGroup = f.MissingFieldRows
                    .GroupBy(r => r.GroupName);
                foreach (var g in byGroup)
                {
                    var name = g.Key;
                    var rowIndices = g.Select(r => r.FileLine).OrderBy(n => n).ToList();
                    var displayed = string.Join(", ", rowIndices);
                    lines.Add($"    {name}: {rowIndices.Count} row(s) at line {(rowIndices.Count == 1 ? rowIndices[0].ToString() : displayed)}");
                }
            }
            lines.Add("");
            lines.Add("These rows may have data shifted into wrong columns. The position");
            lines.Add("of the missing field cannot be determined automatically.");
            lines.Add("");
            lines.Add("Skip these rows and continue with import?");
            lines.Add("");
            lines.Add("  Yes = Skip the flagged rows. If any of them are in the LOCA group,");
            lines.Add("        rows in other groups that reference those LOCA_IDs are also");
            lines.Add("        dropped to keep the imported data internally consistent.");
            lines.Add("  No  = Cancel the entire import (no changes to the geodatabase)");
            return string.Join('\n', lines);
        }

        /// <summary>
        /// Maps each group name to the row indices inside that group that the import must skip; the
        /// write loops test their row index i against these sets. Example: (GEOL, 3), (GEOL, 7),
        /// (LOCA, 0) give {GEOL: {3, 7}, LOCA: {0}}, and a repeated index collapses in the set.
        /// </summary>
        private static Dictionary<string, HashSet<int>> BuildSkipsByGroup(PathItem item)
        {
            var dict = new Dictionary<string, HashSet<int>>();
            foreach (var r in item.MissingFieldRows)
            {
                if (!dict.TryGetValue(r.GroupName, out var set))
                {
                    set = new HashSet<int>();
                    dict[r.GroupName] = set;
                }
                set.Add(r.RowIndexInGroup);
            }
            return dict;
        }

        /// <summary>
        /// Writes one scanner's groups into the file geodatabase in four queued phases: create
        /// every table, write the tables without depth data, write LOCA as 3D points while
        /// recording each borehole's coordinates, then write depth groups placed below their
        /// borehole. Edits are saved only when every phase succeeds; any false return lets the
        /// guard discard pending edits.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ExecuteImportTask(
            PathItem agsItem,
            IAGSScanner scanner,
            string gdbPath,
            AGSLocationCoordinates.Z_SIGN_OP zOp,
            IMPORT_RULE MissingXYRule,
            string tablePrefix = null,
            Dictionary<string, HashSet<int>> skipsByGroup = null,
            string statusPrefix = "")
        {
            // When no table prefix is given, the file name is used; per-group
            // sanitization and reserved-name handling happen via FileGDBTableNameValidator.
            if (string.IsNullOrEmpty(tablePrefix))
            {
                var filename = Path.GetFileName(agsItem.Path);
                // Removes every ".ags" substring, case-sensitively: "site.ags" gives "site", while
                // "SITE.AGS" keeps its extension.
                filename = filename.Replace(".ags", string.Empty);
                tablePrefix = filename;
            }
            // Example: prefix "site" and group GEOL pass "site_GEOL" to the validator.
            string groupname2tableName(string gn) =>
                FileGDBTableNameValidator.ValidateTableName(tablePrefix + "_" + gn);

            // Edit-session lifecycle: any early return / exception inside the import
            // pipeline leaves potentially-queued edits pending. The guard's
            // DisposeAsync discards edits unless MarkSucceeded() is called at the
            // end of a successful save.
            await using var editGuard = new EditSessionDiscardGuard(_logger);

            var groupnames = scanner.GroupNames();
            var sref = agsItem.SREF;
            var createdFeatureClasses = new List<string>();
            var metaTables = new List<string>();
            // Group name to final table name; the write phases open tables through this map, so
            // every group written must have been created here.
            var groupname2TablenameMapping = new Dictionary<string, string>();
            // Cache row counts per group so the totals can be computed after the
            // table creation pass without re-querying the scanner.
            var rowCountByGroup = new Dictionary<string, int>();

            // Phase 1 creates one table or feature class per group and returns false at the first
            // creation failure, which ends the import.
            if (!await QueuedTask.Run(() =>
                {
                    using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
                    {
                        foreach (var groupname in groupnames)
                        {
                            var agsTable = scanner.GroupRows(groupname);
                            // Create table for Group in FGDB
                            agsTable.CalculateFieldWidth();
                            // Row counts are cached for progress reporting; a group with no
                            // DataLines counts as zero.
                            rowCountByGroup[groupname] = agsTable.DataLines?.Count ?? 0;
                            AGSDataReader agsReader = new AGSDataReader(agsTable);
                            var splits = new AGSLineSplitter();
                            var agsHeading = agsTable.HeadingLine;
                            var agsHeadingStr = splits.SplitLine(agsHeading);
                            var agsUnit = agsTable.UnitLine;
                            var agsUnitStr = splits.SplitLine(agsUnit);
                            var agsType = agsTable.TypeLine;
                            var agsTypeStr = splits.SplitLine(agsType);
                            var fieldDefs = new List<FieldDescription>();
                            var oIDField = FieldDescription.CreateObjectIDField();
                            fieldDefs.Add(oIDField);
                            // Column 0 holds the line's descriptor token in AGS (HEADING, UNIT,
                            // TYPE, DATA), so fields start at column 1. The unit and type lines
                            // need at least as many tokens as the heading.
                            for (int i = 1; i < agsHeadingStr.Count; i++)
                            {
                                var heading = agsHeadingStr[i];
                                var unit = agsUnitStr[i];
                                var type = agsTypeStr[i];
                                var name = heading;
                                if (unit.IsNullOrEmpty() == false)
                                {
                                    // Example: heading LOCA_GL with unit m gets the alias "LOCA_GL
                                    // (m)"; an empty unit leaves the alias equal to the heading.
                                    name = heading + " (" + unit + ")";
                                }

                                if (agsTable.HeaderTypes[i] == AGSTableLines.HeaderType.Numeric)
                                {
                                    var fieldDef = new FieldDescription(heading, FieldType.Double);
                                    // Needed since FieldNames are not unique in AGS
                                    fieldDef.AliasName = name;
                                    fieldDefs.Add(fieldDef);
                                }
                                else
                                {
                                    var fieldDef = new FieldDescription(heading, FieldType.String);
                                    // String fields take their length from the widths computed by
                                    // CalculateFieldWidth.
                                    fieldDef.Length = agsTable.FieldWidths[i];
                                    // Needed since FieldNames are not unique in AGS
                                    fieldDef.AliasName = name;
                                    fieldDefs.Add(fieldDef);
                                }
                            }

                            var dc = agsTable.DepthColumnsWithData();

                            // LOCA always becomes a point feature class. Other groups without
                            // depth data become standalone tables listed in metaTables; groups
                            // with depth data go through CreateShapeDescription.
                            var createAsMetaTable = false;
                            if (groupname == "LOCA")
                            {
                                createAsMetaTable = false;
                            }
                            else
                            {
                                if (dc.Item1 == null && dc.Item2 == null)
                                {
                                    createAsMetaTable = true;
                                    metaTables.Add(groupname);
                                }
                                else
                                {
                                    createAsMetaTable = false;
                                }
                            }

                            if (createAsMetaTable && groupname != "LOCA")
                            {
                                var tablename = groupname2tableName(groupname);
                                _logger.LogInformation("Creating table " + tablename);
                                if (!FeatureClassCreator.CreateTable(geodatabase, tablename, fieldDefs))
                                {
                                    _logger.LogError("Failed to create table " + tablename);
                                    return false;
                                }

                                groupname2TablenameMapping[groupname] = tablename;
                            }
                            else if (groupname == "LOCA")
                            {
                                // Create ShapeClass with Only POINT Type and Coordinate System provided set
                                var HasM = false;
                                // LOCA points carry elevation, so Z is enabled; M is not used.
                                var HasZ = true;
                                var shapeDescription = new ShapeDescription(ArcGIS.Core.Geometry.GeometryType.Point, sref)
                                {
                                    HasM = HasM,
                                    HasZ = HasZ
                                };

                                var tablename = groupname2tableName(groupname);
                                _logger.LogInformation("Creating feature class " + tablename);
                                if (!FeatureClassCreator.CreateFeatureClass(geodatabase, tablename, fieldDefs,
                                        shapeDescription))
                                {
                                    _logger.LogError("Failed to create table " + tablename);
                                    return false;
                                }

                                groupname2TablenameMapping[groupname] = tablename;
                            }
                            else
                            {
                                var shapeDescription = CreateShapeDescription(agsTable, dc, sref);
                                if (shapeDescription == null)
                                {
                                    var tablename = groupname2tableName(groupname);
                                    _logger.LogInformation("Creating feature class " + tablename);
                                    if (!FeatureClassCreator.CreateTable(geodatabase, tablename, fieldDefs))
                                    {
                                        _logger.LogError("Failed to create table " + tablename);
                                        return false;
                                    }

                                    groupname2TablenameMapping[groupname] = tablename;
                                    createdFeatureClasses.Add(groupname);
                                }
                                else
                                {
                                    // A shape exists here: a point when only the top depth column
                                    // has data, a multipoint when both do.
                                    var tablename = groupname2tableName(groupname);
                                    if (!FeatureClassCreator.CreateFeatureClass(geodatabase, tablename, fieldDefs,
                                            shapeDescription))
                                    {
                                        _logger.LogError("Failed to create table " + tablename);
                                        return false;
                                    }

                                    groupname2TablenameMapping[groupname] = tablename;
                                    createdFeatureClasses.Add(groupname);
                                }
                            }
                        }

                        return true;
                    }
                }))
            {
                return false;
            }

            // Compute total rows across every group we're going to write. Used in
            // the per-phase progress notifications (every 5 000 rows) and the
            // cumulative _lastImportLineTotal that the completion popup shows.
            int totalRows = metaTables.Sum(g => rowCountByGroup.GetValueOrDefault(g, 0))
                          + (groupnames.Contains("LOCA") ? rowCountByGroup.GetValueOrDefault("LOCA", 0) : 0)
                          + createdFeatureClasses.Sum(g => rowCountByGroup.GetValueOrDefault(g, 0));
            // Progress total: rows of the standalone tables, LOCA and the depth groups, counting
            // rows that will be skipped. Example: tables with 100 and 50 rows, LOCA with 20 and
            // one depth group with 300 give 470.
            int rowsDone = 0;

            // Row progress is reported every 5000 rows, only for tables larger than that and never
            // on the last row: a 12000-row table reports at 5000 and 10000.
            const int LogFlushInterval = 5000;

            // Helper closure: phase boundary notification.
            void AnnouncePhase(string groupName)
            {
                // Example: 150 rows done of 470 reports 31.9%; an empty import reports 0% instead
                // of dividing by zero.
                var pct = totalRows == 0 ? 0.0 : (rowsDone * 100.0 / totalRows);
                AppendLog($"{statusPrefix}Writing table {groupName} - {rowsDone} of {totalRows} lines, {pct:F1}%");
            }

            // Helper closure: in-phase row notification (only inside the row loops).
            void AnnounceRow(string groupName, int rowsInTable, int totalRowsInTable)
            {
                // Overall progress adds rows finished in earlier tables to the rows done in this
                // one.
                var overall = rowsDone + rowsInTable;
                var pct = totalRows == 0 ? 0.0 : (overall * 100.0 / totalRows);
                AppendLog($"{statusPrefix}  ...{groupName}: {rowsInTable} of {totalRowsInTable} rows ({pct:F1}% overall)");
            }

            // Accumulated across calls, so a batch of separate imports reports one line total.
            _lastImportLineTotal += totalRows;

            // Phase 2 writes the standalone tables, one EditOperation per group, each filling an
            // insert cursor inside its callback; the table is disposed in finally whatever the
            // outcome.
            if (!await QueuedTask.Run(() =>
                {
                    using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
                    {
                        // Process all metatables - we store metadata in standalone tables
                        foreach (var groupname in metaTables)
                        {
                            AnnouncePhase(groupname);
                            var agsTable = scanner.GroupRows(groupname);
                            var headers = agsTable.Headers;

                            EditOperation editOp = new EditOperation();

                            editOp.Name = "Writing to table " + groupname;

                            var tableName = groupname2TablenameMapping[groupname];
                            _logger.LogInformation("Writing to table " + tableName);
                            Table table = geodatabase.OpenDataset<Table>(tableName);

                            try
                            {
                                HashSet<int> skipForThisGroup = null;
                                // A group with no entry leaves the set null, and then no row is
                                // skipped.
                                skipsByGroup?.TryGetValue(groupname, out skipForThisGroup);
                                editOp.Callback(context =>
                                {
                                    // A fresh reader walks the group's data rows by index inside
                                    // the callback.
                                    var agsReader = new AGSDataReader(agsTable);
                                    using (var insertCursor = table.CreateInsertCursor())
                                    {
                                        using (var rowBuffer = table.CreateRowBuffer())
                                        {
                                            var rowCount = agsReader.RowCount;
                                            for (int i = 0; i < rowCount; i++)
                                            {
                                                if (skipForThisGroup != null && skipForThisGroup.Contains(i)) continue;
                                                var lineNumber = agsTable.TableLineNumberOffset + 4 + i;
                                                agsReader.ReadLine(i);
                                                // The row buffer is reused for every row; columns
                                                // typed numeric or string are written again on each
                                                // row.
                                                for (int c = 1; c < agsReader.ColumnCount; c++)
                                                {
                                                    var headerName = headers[c];
                                                    if (agsTable.HeaderTypes[c] == AGSTableLines.HeaderType.Numeric)
                                                    {
                                                        // A blank or non-numeric value in a numeric column
                                                        // is stored as null rather than failing the row.
                                                        var ok = agsReader.ValueAsDouble(c, out var dvalue);
                                                        if (!ok)
                                                        {
                                                            rowBuffer[headerName] = null;
                                                        }
                                                        else
                                                        {
                                                            rowBuffer[headerName] = dvalue;
                                                        }
                                                    }

                                                    if (agsTable.HeaderTypes[c] == AGSTableLines.HeaderType.String)
                                                    {
                                                        var value = agsReader.ValueAsString(c);
                                                        rowBuffer[headerName] = value;
                                                    }
                                                }

                                                try
                                                {
                                                    insertCursor.Insert(rowBuffer);
                                                }
                                                catch (Exception e)
                                                {
                                                    var failmsg =
                                                        $"Error importing table {groupname} : Failed to insert row at line {lineNumber}. Import cancelled. Exception: {e.Message}";
                                                    _logger.LogError(failmsg);
                                                    // Aborting with a message fails the edit operation,
                                                    // so Execute returns false and the phase stops.
                                                    context.Abort(failmsg);
                                                    return;
                                                }

                                                if (rowCount > LogFlushInterval
                                                    && ((i + 1) % LogFlushInterval == 0)
                                                    && (i + 1) < rowCount)
                                                {
                                                    AnnounceRow(groupname, i + 1, rowCount);
                                                }
                                            }
                                        }
                                    }
                                }, table);
                                // Execute runs the callback on this queued thread and reports
                                // whether the edits were applied.
                                if (!editOp.Execute())
                                {
                                    _logger.LogError("Edit operation " + editOp.Name + " failed : " + editOp.ErrorMessage);
                                    return false;
                                }

                                // Adds the full group count, skipped rows included, to match how
                                // totalRows was counted.
                                rowsDone += rowCountByGroup.GetValueOrDefault(groupname, 0);
                            }
                            finally
                            {
                                if (table != null) table.Dispose();
                            }
                        }
                    }

                    return true;
                }))
            {
                return false;
            }

            // The import expects a LOCA group; its headers locate the X, Y and elevation columns
            // used in phase 3.
            var locaTable = scanner.GroupRows("LOCA");
            var locaHeaders = locaTable.Headers;

            AGSReadSettings tempReadSettings = agsItem.ReadSettings;
            var xyColumns = tempReadSettings.XYColumns;
            var zColumn = tempReadSettings.ZColumn;
            var xColumnIndex = -1;
            var yColumnIndex = -1;
            var zColumnIndex = -1;
            // Indices stay -1 when the read settings name no column pair or no elevation column.
            if (xyColumns == AGSLocationCoordinates.XY_COLUMNS.LOCA_NATE_LOCA_NATN)
            {
                xColumnIndex = locaHeaders.IndexOf("LOCA_NATE");
                yColumnIndex = locaHeaders.IndexOf("LOCA_NATN");
            }

            if (xyColumns == AGSLocationCoordinates.XY_COLUMNS.LOCA_LOCX_LOCA_LOCY)
            {
                xColumnIndex = locaHeaders.IndexOf("LOCA_LOCX");
                yColumnIndex = locaHeaders.IndexOf("LOCA_LOCY");
            }

            if (zColumn == AGSLocationCoordinates.Z_COLUMN.LOCA_GL)
            {
                zColumnIndex = locaHeaders.IndexOf("LOCA_GL");
            }

            if (zColumn == AGSLocationCoordinates.Z_COLUMN.LOCA_LOCZ)
            {
                zColumnIndex = locaHeaders.IndexOf("LOCA_LOCZ");
            }

            // SKIP_LOCA: compute which boreholes have no (X, Y) upfront
            // (matching the wizard-time detection rule) so all rows in the
            // same batch can be dropped consistently.
            var skipPlan = MissingXYRule == IMPORT_RULE.SKIP_LOCA
                ? AgsImportSkipPlan.Compute(scanner, xyColumns)
                : null;

            // Coordinates of every LOCA row written, with the sign op already applied to Z; phase
            // 4 places each depth row from these.
            var LOCACoords = new List<AGSLocationCoordinates>();
            // null-coercion accounting: columns whose non-empty token failed
            // numeric parse. Keyed by column name; value = row count.
            var locaNulledColumns = new Dictionary<string, int>();
            AnnouncePhase("LOCA");

            // Phase 3 writes LOCA as 3D points. The LOCA_ID column, skip set and geodatabase
            // connection are set up once before the edit operation.
            if (!await QueuedTask.Run(() =>
                {
                    var groupname = "LOCA";
                    var LOCA_ID_Index = locaHeaders.IndexOf("LOCA_ID");
                    HashSet<int> skipForThisGroup = null;
                    skipsByGroup?.TryGetValue(groupname, out skipForThisGroup);
                    using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
                    {
                        EditOperation editOp = new EditOperation();
                        editOp.ProgressMessage = "Writing to table " + groupname;
                        editOp.Name = "Writing to table " + groupname;
                        // Unlike the other phases, a failure here also shows the framework's
                        // failure message.
                        editOp.ShowModalMessageAfterFailure = true;
                        string fcname = groupname2TablenameMapping[groupname];
                        FeatureClass table = geodatabase.OpenDataset<FeatureClass>(fcname);
                        try
                        {

                            _logger.LogInformation("Writing to table " + fcname);

                            editOp.Callback(context =>
                            {
                                var agsReader = new AGSDataReader(locaTable);
                                var headers = agsReader.Headers;
                                using (var insertCursor = table.CreateInsertCursor())
                                {
                                    using (var rowBuffer = table.CreateRowBuffer())
                                    {
                                        var rowCount = agsReader.RowCount;
                                        for (int i = 0; i < rowCount; i++)
                                        {
                                            if (skipForThisGroup != null && skipForThisGroup.Contains(i)) continue;
                                            var lineNumber = locaTable.TableLineNumberOffset + 4 + i;
                                            agsReader.ReadLine(i);
                                            var locaId = agsReader.ValueAsString(LOCA_ID_Index);
                                            // Boreholes without X,Y under SKIP_LOCA are left out
                                            // before their coordinates are recorded, so rows that
                                            // reference them in depth groups find no match and are
                                            // cascade-skipped.
                                            if (skipPlan != null && skipPlan.SkippedLocaIds.Contains(locaId))
                                            {
                                                _logger.LogInformation($"Skipping borehole {locaId} at line {lineNumber}: no (X, Y) coordinates. Its dependent rows will be skipped too.");
                                                continue;
                                            }
                                            double dValueX = 0;
                                            double dValueY = 0;
                                            double dValueZ = 0;
                                            var AreXYCorrdinatesAvailable = true;
                                            var IsElevationAvailable = true;
                                            if (xyColumns != AGSLocationCoordinates.XY_COLUMNS.NONE)
                                            {
                                                // The single & evaluates both parses, so both out
                                                // values are set; availability is false if either
                                                // fails. With no X,Y columns chosen, availability
                                                // stays true and X,Y stay 0.
                                                AreXYCorrdinatesAvailable = agsReader.ValueAsDouble(xColumnIndex, out dValueX) &
                                                                            agsReader.ValueAsDouble(yColumnIndex, out dValueY);
                                            }

                                            if (!AreXYCorrdinatesAvailable)
                                            {
                                                // CANCEL_IMPORT aborts the whole LOCA operation at
                                                // the first borehole without X,Y.
                                                if (MissingXYRule == IMPORT_RULE.CANCEL_IMPORT)
                                                {
                                                    var failmsg =
                                                        $"Error importing table {groupname} : Missing (X, Y) coordinates for LOCA_ID={locaId} at line {lineNumber}. Import cancelled.";
                                                    _logger.LogError(failmsg);
                                                    context.Abort(failmsg);
                                                    return;
                                                }

                                                // SET_TO_ZERO keeps the borehole at (0, 0) and logs
                                                // it.
                                                if (MissingXYRule == IMPORT_RULE.SET_TO_ZERO)
                                                {
                                                    var logmsg =
                                                        $"Missing (X, Y) coordinates for LOCA_ID={locaId} at line {lineNumber}. Setting (X, Y) to zero.";
                                                    _logger.LogError(logmsg);
                                                    dValueX = 0;
                                                    dValueY = 0;
                                                }
                                            }

                                            // Without an elevation column Z stays 0 and counts as
                                            // available.
                                            if (zColumn != AGSLocationCoordinates.Z_COLUMN.NONE)
                                            {
                                                IsElevationAvailable = agsReader.ValueAsDouble(zColumnIndex, out dValueZ);
                                            }

                                            // An unparseable elevation aborts the import whatever
                                            // the X,Y rule.
                                            if (!IsElevationAvailable)
                                            {
                                                var locaheader = locaHeaders[zColumnIndex];
                                                var failmsg =
                                                    $"Error importing table {groupname} : Failed to parse {locaheader} column for LOCA_ID={locaId} at line {lineNumber}. Import cancelled.";
                                                _logger.LogInformation(failmsg);
                                                context.Abort(failmsg);
                                                return;
                                            }


                                            for (int c = 1; c < agsReader.ColumnCount; c++)
                                            {
                                                var headerName = headers[c];
                                                if (locaTable.HeaderTypes[c] == AGSTableLines.HeaderType.Numeric)
                                                {
                                                    var ok = agsReader.ValueAsDouble(c, out var dvalue);
                                                    if (!ok)
                                                    {
                                                        rowBuffer[headerName] = null;
                                                        // Counts null coercions per column: two rows with a
                                                        // non-numeric LOCA_FDEP give {LOCA_FDEP: 2}.
                                                        locaNulledColumns[headerName] =
                                                            locaNulledColumns.GetValueOrDefault(headerName) + 1;
                                                    }
                                                    else
                                                    {
                                                        rowBuffer[headerName] = dvalue;
                                                    }
                                                }

                                                if (locaTable.HeaderTypes[c] == AGSTableLines.HeaderType.String)
                                                {
                                                    var value = agsReader.ValueAsString(c);
                                                    rowBuffer[headerName] = value;
                                                }
                                            }

                                            // Set the sign of the value in PRO coordinate system
                                            if (zOp == AGSLocationCoordinates.Z_SIGN_OP.FLIP)
                                            {
                                                // Example: elevation 12.5 with FLIP becomes -12.5;
                                                // SET_NEGATIVE turns 12.5 into -12.5 and leaves -3
                                                // as -3.
                                                dValueZ = dValueZ * -1.0;
                                            }

                                            if (zOp == AGSLocationCoordinates.Z_SIGN_OP.SET_POSITIVE)
                                            {
                                                dValueZ = System.Math.Abs(dValueZ);
                                            }

                                            if (zOp == AGSLocationCoordinates.Z_SIGN_OP.SET_NEGATIVE)
                                            {
                                                dValueZ = -System.Math.Abs(dValueZ);
                                            }

                                            // The point and the recorded coordinates use the same
                                            // sign-adjusted Z, so depth features are placed from
                                            // the elevation actually written.
                                            var point = MapPointBuilderEx.CreateMapPoint(dValueX, dValueY, dValueZ, sref);
                                            rowBuffer["SHAPE"] = point;

                                            var locaCoords = new AGSLocationCoordinates(locaId, xyColumns, zColumn);
                                            locaCoords.X = dValueX;
                                            locaCoords.Y = dValueY;
                                            locaCoords.Z = dValueZ;
                                            LOCACoords.Add(locaCoords);
                                            try
                                            {
                                                insertCursor.Insert(rowBuffer);
                                            }
                                            catch (Exception e)
                                            {
                                                var failmsg =
                                                    $"Error importing table {groupname} : Failed to insert row at line {lineNumber}. Import cancelled. Exception: {e.Message}";
                                                _logger.LogError(failmsg);
                                                context.Abort(failmsg);
                                                return;
                                            }
                                            if (rowCount > LogFlushInterval
                                                && ((i + 1) % LogFlushInterval == 0)
                                                && (i + 1) < rowCount)
                                            {
                                                AnnounceRow(groupname, i + 1, rowCount);
                                            }
                                        }
                                    }
                                }
                            }, table);

                            // Execute runs only when the operation holds work; an empty one counts
                            // as success.
                            if (!editOp.IsEmpty)
                            {
                                var succeeded = editOp.Execute();
                                if (!succeeded)
                                {
                                    var failmsg =
                                        $"Edit operation {editOp.Name} failed : {editOp.ErrorMessage}";
                                    // A failed LOCA operation is logged as information and false
                                    // is returned, which ends the import.
                                    _logger.LogInformation(failmsg);
                                }

                                return succeeded;
                            }

                            return true;
                        }
                        finally
                        {
                            if (table != null) table.Dispose();
                        }
                    }
                }))
            {
                return false;
            }

            // Example: skipped B1 and B2 log "skipped 2 boreholes with no coordinates (B1, B2).".
            if (skipPlan != null && skipPlan.SkippedLocaIds.Count > 0)
            {
                AppendLog($"{statusPrefix}  ...LOCA: skipped {skipPlan.SkippedLocaIds.Count} borehole{(skipPlan.SkippedLocaIds.Count == 1 ? "" : "s")} with no coordinates ({string.Join(", ", skipPlan.SkippedLocaIds)}).");
            }

            // A null summary means there is nothing to report.
            var nulledSummary = AgsImportLog.FormatNulledColumnsSummary("LOCA", locaNulledColumns);
            if (nulledSummary != null) _logger.LogInformation(nulledSummary);

            rowsDone += rowCountByGroup.GetValueOrDefault("LOCA", 0);

            // Phase 4 writes the groups with depth data. Each row takes X,Y from its borehole and
            // Z from the borehole elevation minus the depth.
            if (!await QueuedTask.Run(() =>
                {
                    using (var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath))))
                    {
                        foreach (var groupname in createdFeatureClasses)
                        {
                            AnnouncePhase(groupname);
                            var agsTable = scanner.GroupRows(groupname);
                            var dc = agsTable.DepthColumnsWithData();

                            HashSet<int> skipForThisGroup = null;
                            skipsByGroup?.TryGetValue(groupname, out skipForThisGroup);
                            int cascadeSkipped = 0;

                            EditOperation editOp = new EditOperation();
                            editOp.Name = "Writing to featureclass " + groupname;

                            _logger.LogInformation("Writing to table " + groupname);
                            var tableName = groupname2TablenameMapping[groupname];
                            using (FeatureClass table = geodatabase.OpenDataset<FeatureClass>(tableName))
                            {
                                // The shape type read back from the created class decides whether
                                // one or two depth columns are read.
                                var definition = table.GetDefinition();
                                var geometryType = definition.GetShapeType();
                                var shapeFieldName = definition.GetShapeField();

                                editOp.Callback(context =>
                                {
                                    AGSDataReader agsReader = new AGSDataReader(agsTable);
                                    var headers = agsTable.Headers;
                                    var locaIdColumn = headers.IndexOf("LOCA_ID");
                                    var depthfromIndex = -1;
                                    var deptoIndex = -1;
                                    if (geometryType == GeometryType.Point)
                                    {
                                        depthfromIndex = headers.IndexOf(dc.Item1);
                                    }

                                    if (geometryType == GeometryType.Multipoint)
                                    {
                                        depthfromIndex = headers.IndexOf(dc.Item1);
                                        deptoIndex = headers.IndexOf(dc.Item2);
                                    }

                                    // Caches the last matched borehole: consecutive rows with the
                                    // same LOCA_ID reuse it instead of searching LOCACoords again.
                                    // Find returns the first match, so a LOCA_ID written twice
                                    // resolves to its first row.
                                    AGSLocationCoordinates locaMatch = null;
                                    using (var insertCursor = table.CreateInsertCursor())
                                    {
                                        using (var rowBuffer = table.CreateRowBuffer())
                                        {
                                            var rowCount = agsReader.RowCount;
                                            for (int i = 0; i < rowCount; i++)
                                            {
                                                if (skipForThisGroup != null && skipForThisGroup.Contains(i)) continue;
                                                var lineNumber = agsTable.TableLineNumberOffset + 4 + i;
                                                agsReader.ReadLine(i);
                                                // Column LOCA_ID must exist in file for all in scope tables
                                                var locaId = agsReader.ValueAsString(locaIdColumn);
                                                // Get elevation of corresponding LOCA from saved temporary array
                                                // locaMatch may already be available
                                                if (locaMatch == null)
                                                    locaMatch = LOCACoords.Find(c => c.LOCA_ID == locaId);
                                                else if (locaMatch.LOCA_ID != locaId)
                                                    locaMatch = LOCACoords.Find(c => c.LOCA_ID == locaId);
                                                // No match means the borehole was skipped for
                                                // missing X,Y, dropped as a missing-field row, or is
                                                // absent from LOCA; the row is counted and skipped.
                                                if (locaMatch == null)
                                                {
                                                    _logger.LogInformation(
                                                        $"Cascade-skipping {groupname} row at line {lineNumber}: LOCA_ID '{locaId}' not in LOCA (skipped or missing).");
                                                    cascadeSkipped++;
                                                    continue;
                                                }

                                                var locaCoords = locaMatch;

                                                for (int c = 1; c < agsReader.ColumnCount; c++)
                                                {
                                                    var headerName = headers[c];
                                                    if (agsTable.HeaderTypes[c] ==
                                                        AGSTableLines.HeaderType.Numeric)
                                                    {
                                                        var ok = agsReader.ValueAsDouble(c,
                                                            out var dvalue);
                                                        if (!ok)
                                                        {
                                                            rowBuffer[headerName] = null;
                                                        }
                                                        else
                                                        {
                                                            rowBuffer[headerName] = dvalue;
                                                        }
                                                    }

                                                    if (agsTable.HeaderTypes[c] ==
                                                        AGSTableLines.HeaderType.String)
                                                    {
                                                        var value = agsReader.ValueAsString(c);
                                                        rowBuffer[headerName] = value;
                                                    }
                                                }

                                                MapPoint point;
                                                double dFrom = 0;
                                                double dTo = 0;
                                                var ok1 = false;
                                                var ok2 = false;

                                                // Point groups use the top depth only.
                                                if (geometryType == GeometryType.Point)
                                                {
                                                    ok1 = agsReader.ValueAsDouble(depthfromIndex,
                                                        out dFrom);
                                                    if (!ok1)
                                                    {
                                                        var columnName = dc.Item1;
                                                        _logger.LogInformation(
                                                            $"Skipped {groupname} row for LOCA_ID={locaId}: depth column {columnName} is blank or non-numeric.");
                                                        // A bad depth drops only this row; it is logged but
                                                        // not counted in cascadeSkipped.
                                                        continue;
                                                    }

                                                    // Depth is measured down from ground level, so
                                                    // elevation is ground Z minus depth: Z 25.0 and
                                                    // depth 3.5 give 21.5.
                                                    var zFrom = -dFrom + locaCoords.Z;
                                                    point =
                                                        ArcGIS.Core.Geometry.MapPointBuilderEx.CreateMapPoint(
                                                            locaCoords.X,
                                                            locaCoords.Y, zFrom, sref);
                                                    rowBuffer[shapeFieldName] = point;
                                                }

                                                if (geometryType == GeometryType.Multipoint)
                                                {
                                                    ok1 = agsReader.ValueAsDouble(depthfromIndex,
                                                        out dFrom);
                                                    ok2 = agsReader.ValueAsDouble(deptoIndex, out dTo);
                                                    // Both depths are parsed before either is checked;
                                                    // the top depth is reported first when both fail.
                                                    if (!ok1)
                                                    {
                                                        var columnName = dc.Item1;
                                                        _logger.LogInformation(
                                                            $"Skipped {groupname} row for LOCA_ID={locaId}: top-depth column {columnName} is blank or non-numeric.");
                                                        continue;
                                                    }

                                                    if (!ok2)
                                                    {
                                                        var columnName = dc.Item2;
                                                        _logger.LogInformation(
                                                            $"Skipped {groupname} row for LOCA_ID={locaId}: base-depth column {columnName} is blank or non-numeric.");
                                                        continue;
                                                    }

                                                    // Example: Z 25.0 with top 1.0 and base 2.5 gives
                                                    // points at 24.0 and 22.5.
                                                    var zFrom = -dFrom + locaCoords.Z;
                                                    var zTo = -dTo + locaCoords.Z;
                                                    var coordFrom =
                                                        new Coordinate3D(locaCoords.X, locaCoords.Y, zFrom);
                                                    var coordTo =
                                                        new Coordinate3D(locaCoords.X, locaCoords.Y, zTo);
                                                    var multipoint =
                                                        ArcGIS.Core.Geometry.MultipointBuilderEx
                                                            .CreateMultipoint(
                                                                new List<Coordinate3D> { coordFrom, coordTo },
                                                                sref);

                                                    rowBuffer[shapeFieldName] = multipoint;
                                                }

                                                try
                                                {
                                                    insertCursor.Insert(rowBuffer);
                                                }
                                                catch (Exception e)
                                                {
                                                    var failmsg =
                                                        $"Error importing table {groupname} : Failed to insert row at line {lineNumber}. Import cancelled. Exception: {e.Message}";
                                                    _logger.LogError(failmsg);
                                                    context.Abort(failmsg);
                                                    return;
                                                }
                                                if (rowCount > LogFlushInterval
                                                    && ((i + 1) % LogFlushInterval == 0)
                                                    && (i + 1) < rowCount)
                                                {
                                                    AnnounceRow(groupname, i + 1, rowCount);
                                                }
                                            }
                                        }
                                    }

                                    return;
                                }, table);
                                if (!editOp.IsEmpty)
                                {
                                    var didExt = editOp.Execute();
                                    if (!didExt)
                                    {
                                        var error = editOp.ErrorMessage;
                                        _logger.LogError(
                                            "Edit operation " + editOp.Name + " failed : " + error);
                                        return false;
                                    }
                                }

                                // Reported in the scan log once per group, with singular or plural
                                // wording.
                                if (cascadeSkipped > 0)
                                {
                                    AppendLog($"{statusPrefix}  ...{groupname}: cascade-skipped {cascadeSkipped} row{(cascadeSkipped == 1 ? "" : "s")} (LOCA_ID not in LOCA).");
                                }

                                rowsDone += rowCountByGroup.GetValueOrDefault(groupname, 0);
                            }
                        }
                    }

                    return true;
                }))
            {
                return false;
            }

            // Commits all pending edits; only a successful save disarms the guard, otherwise it
            // discards the edits on the way out.
            var saveOk = await Project.Current.SaveEditsAsync();
            if (saveOk) editGuard.MarkSucceeded();
            return saveOk;
        }

        private bool CanExecuteImportCommand()
        {
            // CanExecute is evaluated by WPF's command manager on the UI thread.
            // Property getters here (IsCheckedForImport, AGSInputItem.IsImportable,
            // IsInit, etc.) are pure property reads — no QueuedTask, no COM — so
            // they're safe to call from the UI thread.
            var anyChecked = AGSInputItems.Count(i => i.IsCheckedForImport) >= 1;
            // Example: three checked files with one scanned enables Import, and only that one is
            // imported.
            if (anyChecked)
            {
                // Multi-pick: at least one checked file must be successfully scanned.
                return AGSInputItems.Any(i => i.IsCheckedForImport
                                              && i.GetItemType == PathItem.ItemType.File
                                              && i.IsImportable);
            }

            // Single-file fallback: use AGSInputItem when nothing is checked.
            if (AGSInputItem == null) return false;
            if (!AGSInputItem.IsInit) return false;
            if (!AGSInputItem.IsImportable) return false;
            return true;
        }

        /// <summary>
        /// Tool that:
        /// 1. Shows the (X,Y) coordinates in a temporary graphicslayer in the form of a multipoint representation.
        /// </summary>
        public void ExecuteMapPreViewCommand()
        {
            // Reads coordinates for the checked LOCA_IDs on the calling thread, skipping rows
            // whose X or Y does not parse. Then, on QueuedTask, it replaces any earlier preview
            // layer with the same name and draws the points as one multipoint graphic. Only X,Y
            // are shown, with no elevation or sign op. Needs a selected file item.
            var scanner = AGSInputItem.Scanner;
            var settings = AGSInputItem.ReadSettings;
            var locaTable = scanner.GroupRows("LOCA");
            var agsReader = new AGSDataReader(locaTable);

            // Defaults to LOCA_NATE and LOCA_NATN when the settings name neither pair.
            string columnname_x = "LOCA_NATE";
            string columnname_y = "LOCA_NATN";
            if (settings.XYColumns == AGSLocationCoordinates.XY_COLUMNS.LOCA_NATE_LOCA_NATN)
            {
                columnname_x = "LOCA_NATE";
                columnname_y = "LOCA_NATN";
            }

            if (settings.XYColumns == AGSLocationCoordinates.XY_COLUMNS.LOCA_LOCX_LOCA_LOCY)
            {
                columnname_x = "LOCA_LOCX";
                columnname_y = "LOCA_LOCY";
            }

            var selected_loca_idds =
                ScannerLOCAIds.Where(i => i.IsChecked == true).ToList().Select(i => i.Name).ToList();
            var headers = agsReader.Headers;
            var LOCA_ID_Index = headers.IndexOf("LOCA_ID");
            var index_x = headers.IndexOf(columnname_x);
            var index_y = headers.IndexOf(columnname_y);
            var coordinateList = new List<Coordinate2D>();
            var count = agsReader.RowCount;
            for (int i = 0; i < count; i++)
            {
                agsReader.ReadLine(i);
                var LOCAID = agsReader.ValueAsString(LOCA_ID_Index);
                // Membership is a linear search of the checked names for each row.
                if (selected_loca_idds.IndexOf(LOCAID) != -1)
                {
                    double dValueX = 0;
                    double dValueY = 0;
                    var ok1 = agsReader.ValueAsDouble(index_x, out dValueX);
                    if (!ok1)
                    {
                        _logger.LogError("Failed to parse X coordinate from column " + columnname_x +
                                         " for LOCAID " + LOCAID);
                        continue;
                    }

                    var ok2 = agsReader.ValueAsDouble(index_y, out dValueY);
                    if (!ok2)
                    {
                        _logger.LogError("Failed to parse Y coordinate from column " + columnname_y +
                                         " for LOCAID " + LOCAID);
                        continue;
                    }

                    var coords = new Coordinate2D(dValueX, dValueY);
                    coordinateList.Add(coords);
                }
            }

            var symbol_color = ArcGIS.Desktop.Mapping.ColorFactory.Instance.GreenRGB;
            QueuedTask.Run(() =>
            {
                var filename = Path.GetFileName(AGSInputItem.Path);
                filename = filename.Replace(".ags", string.Empty);
                var baselayername = "LOCA Preview";
                // Example: "site.ags" gives the layer name "site LOCA Preview".
                var finallayername = filename + " " + baselayername;
                var mapview = FindMapViewByURI(MapUri);
                Map map = mapview.Map;
                var lcp = new GraphicsLayerCreationParams { Name = finallayername };
                // Removing layers with the same name first means repeated previews replace rather
                // than stack.
                var layers = map.FindLayers(finallayername).OfType<GraphicsLayer>();
                map.RemoveLayers(layers);
                var graphicsLayer = LayerFactory.Instance.CreateLayer<GraphicsLayer>(lcp, map);
                CIMPointSymbol symbol_point = ArcGIS.Desktop.Mapping.SymbolFactory.Instance.ConstructPointSymbol(symbol_color);
                // Green point symbol of size 4 for every preview point.
                symbol_point.SetSize(4);
                SpatialReference sref = this.AGSInputItem.SREF;
                var USE_MULTIPOINT = true;
                if (USE_MULTIPOINT)
                {
                    Multipoint multipoint = MultipointBuilder.CreateMultipoint(coordinateList, sref);
                    CIMMultipointGraphic pointgraphic = new CIMMultipointGraphic
                    {
                        Symbol = symbol_point.MakeSymbolReference(),
                        Multipoint = multipoint
                    };
                    graphicsLayer.AddElement(pointgraphic);
                }
                else
                {
                    foreach (Coordinate2D coordinates in coordinateList)
                    {
                        MapPoint point = MapPointBuilder.CreateMapPoint(coordinates, sref);
                        CIMPointGraphic pointgraphic = new CIMPointGraphic
                        {
                            Symbol = symbol_point.MakeSymbolReference(),
                            Location = point
                        };
                        graphicsLayer.AddElement(pointgraphic);
                    }
                }

                graphicsLayer.ClearSelection();
                // Zooms only when the map view is ready; otherwise the layer is added without
                // zooming.
                if (mapview.IsReady)
                {
                    mapview.ZoomTo(graphicsLayer);
                }

                return;
            });
        }

        public bool CanExecuteMapPreViewCommand()
        {
            if (AGSInputItem == null) return false;
            if (AGSInputItem.GetItemType != PathItem.ItemType.File) return false;
            if (AGSInputItem.ReadSettings.XYColumns == AGSLocationCoordinates.XY_COLUMNS.NONE) return false;
            if (ScannerLOCAIds != null)
                return ScannerLOCAIds.Any(i => i.IsChecked == true);
            return false;
        }

        public PathItem CreatePathItem(Layer l)
        {
            // Layer items use the layer URI as Path, which is how LayersRemoved and
            // AddLayersFromMap match them, and start as SCAN_OK so they need no scan.
            var sref = l.GetSpatialReference();
            var item = new PathItem(l.Name, l.URI, sref,
                PathItem.ItemType.Layer)
            {
                dict_VERSION_4_1_1_reader = dict_VERSION_4_1_1_reader, ScanState = PathItem.SCAN_STATE.SCAN_OK
            };
            return item;
        }

        public List<PathItem> GetLOCALayers(Map map)
        {
            // The flattened list includes layers inside group layers; only feature layers whose
            // names end in _LOCA qualify.
            var locaLayers = map.GetLayersAsFlattenedList().OfType<FeatureLayer>()
                .Where(l => l.Name.EndsWith("_LOCA"))
                .Select(l => CreatePathItem(l)).ToList();
            return locaLayers;
        }

        /// <summary>
        /// Event handled when a layer is removed from the ArcGIS Pro project
        /// </summary>
        /// <param name="layerCIMs"></param>
        public void LayersRemoved(IEnumerable<string> layerCIMs)
        {
            //Note: Run this code on the main thread since we are making updates that need to be reflected in the UI.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // BeginInvoke queues this on the UI thread and returns at once. For each removed
                // URI only the first matching item is removed; if the selection was among them it
                // is cleared and the view reset.
                var items = new List<PathItem>(AGSInputItems);
                foreach (string cimpath in layerCIMs)
                {
                    var matchingItemIdx = items.FindIndex(item => string.Equals(item.Path, cimpath));

                    if (matchingItemIdx != -1)
                        items.RemoveAt(matchingItemIdx);
                }

                AGSInputItems = items; // NB!! Must be applied to property to data bind correctly. Since the list is new.
                //Clear selection
                if (AGSInputItem != null)
                {
                    if (layerCIMs.Contains(AGSInputItem.Path))
                    {
                        AGSInputItem = null;
                        UpdateFromSelectedInputItem();
                    }
                }
            });
        }

        public void UpdateCaption(string mapname)
        {
            var name = "Log Viewer";
            // Example: map "Map1" gives the caption "Log Viewer : Map1".
            Caption = name + " : " + mapname;
        }

        /// <summary>
        /// Event handled when a map properties changed, e.g. map renamed
        /// </summary>
        /// <param name="args"></param>
        private void OnMapPropertyChanged(MapPropertyChangedEventArgs args)
        {
            // Takes the first map in the event arguments and uses its name for the caption.
            var map = args.Maps[0];
            UpdateCaption(map.Name);
            return;
        }

        /// <summary>
        /// Creates the pane for a map view: the map URI goes into the view's properties, where the
        /// constructor and InitializeAsync read it back. Returns null if the framework produces a
        /// different pane type.
        /// </summary>
        internal static LogViewerPaneViewModel Create(MapView mapView)
        {
            // create the view
            var view = new CIMGenericView();
            // The same ID is used as the view type here and as the pane ID below.
            view.ViewType = _viewPaneID;
            view.ViewProperties = new Dictionary<string, object>();
            view.ViewProperties["MAPURI"] = mapView.Map.URI;
            // and show it
            return FrameworkApplication.Panes.Create(_viewPaneID, new object[] { view }) as
                LogViewerPaneViewModel;
        }

        public override CIMView ViewState
        {
            get
            {
                // The instance ID is stamped onto the stored view each time the framework asks for
                // the view state.
                _cimView.InstanceID = (int) InstanceID;
                return _cimView;
            }
        }

        protected override async Task InitializeAsync()
        {
            // Hands the stored map URI to the base pane before the base initialisation runs;
            // without view properties this step is skipped.
            if (((CIMGenericView)_cimView).ViewProperties != null)
            {
                var mapUri = ((CIMGenericView)_cimView).ViewProperties["MAPURI"] as string;
                await SetMapURI(mapUri);
            }

            await base.InitializeAsync();
        }

        protected override async Task UninitializeAsync()
        {
            await base.UninitializeAsync();
        }

        //----------------------------------------------------
        private const string _viewPaneID = @"Cyvelio_LogViewerPane";
        /// <summary>
        /// Filled in the constructor with the view serialized as JSON; readable only through
        /// ViewDefinition.
        /// </summary>
        private string _viewDefinition = "";

        public string ViewDefinition
        {
            get { return _viewDefinition; }
        }

        public string MapUri { get; private set; }

        /// <summary>
        /// One AGS 4.1.1 dictionary reader shared by every item this pane creates.
        /// </summary>
        AGSDICTReader dict_VERSION_4_1_1_reader = AGSStandardReader.CreateDICTReader(AGSStandardReader.AGS_VERSION.VERSION_4_1_1);

        /// <summary>
        /// Handling for boreholes without X,Y; the values 0 to 2 match the dialog's
        /// MissingXYCoordsRule index.
        /// </summary>
        public enum IMPORT_RULE
        {
            CANCEL_IMPORT = 0,
            SET_TO_ZERO,
            SKIP_LOCA
        }
    }
}
