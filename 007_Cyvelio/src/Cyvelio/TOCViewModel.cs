/*
 * Backs the table-of-contents dock pane. It mirrors the current browser pane model's content items
 * into a flat list of TocItem rows, a leaf list and a leaf-details list, and keeps all three in
 * step with browser events. OnBrowserUpdated and OnCurrentChromeViewModelChanged are the entry
 * points: they update FileItems, check states, selection flags and the cross-section marker, then
 * rebuild VisibleItems and raise the property notifications the view binds to. Row selection,
 * whether from TreeListViewItemSelected or from search navigation, goes through
 * SelectAndRevealItem, which sets LeafRoot and SelectedLeafItem; those in turn reload LeafItems
 * and LeafItemDetails. User commands leave the pane as TOCEventArgs raised on the static
 * TOCEventHandler, and batch changes are wrapped in the static TocItem.eventsEnabled flag or the
 * _suppress flags.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Extensions;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using Autofac;
using Cyvelio.Metadata;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Cyvelio
{
    /// <summary>
    /// TOCViewModel
    ///
    /// The TOC subclasses DockPane, which is a pane that appears
    /// on one of the sides of ArcGIS, and is itself a DataContext.
    ///
    /// Model-View-ViewModel (MVVM), UI DataContext Pattern.
    /// </summary>
    /// 
    internal class TOCViewModel : DockPane
    {

        #region TOCEventHandler
        /// <summary>
        /// Static, so each subscriber receives the command events of every instance. Each event
        /// carries an item id and a TOCEvent type, and AGS detail commands also carry a log table
        /// name and a curve name.
        /// </summary>
        public static event EventHandler? TOCEventHandler;
        #endregion

        #region Members
        /// <summary>
        /// Pane id that GetTOCViewModel and Show pass to DockPaneManager.Find to locate this pane.
        /// </summary>
        private const string _dockPaneID = "Cyvelio_TOC";
        /// <summary>
        /// Shown until UpdateTOC replaces it with the caption of the active map pane. Clear sets it
        /// to an empty string, not back to this text.
        /// </summary>
        private string _heading = "No active map";
        private VIEW_MODE _viewmode = VIEW_MODE.VIEW_MODE_3D;
        private string _searchText = string.Empty;
        private ObservableCollection<SearchItem> _searchItems = new ObservableCollection<SearchItem>();
        /// <summary>
        /// Incremented by each UpdateSearchItemsAsync run. A run keeps its own copy of the value
        /// and stops adding results once a newer run has raised the counter.
        /// </summary>
        private int _searchGeneration;
        /// <summary>
        /// Tree row that the leaf panes treat as selected. When the clicked item has a leaf root,
        /// SelectAndRevealItem stores the root here rather than the item. LeafDetailsViewWidth and
        /// ResolveDetailProvider read it.
        /// </summary>
        TocItem selectedTocItem;
        TOCLeafItem _selectedLeafItem;
        /// <summary>
        /// Held true only while ApplyCheckedStateToItems writes IsCheckedUI on leaf items. It is
        /// internal so other code in the assembly can see that a bulk check change is under way.
        /// </summary>
        internal bool _suppressMultiSelectPropagation;
        /// <summary>
        /// Makes the CheckAllLeafItems setter store and notify only, without pushing the value to
        /// the leaf items. UpdateCheckAllState uses it to sync the checkbox to the items.
        /// </summary>
        private bool _suppressCheckAllAction;
        private bool _checkAllLeafItems;

        /// <summary>
        /// Resolved once, when the view model is constructed, from the container on
        /// GroundModelModule. It serves the metadata lookups here and is passed to every metadata
        /// editor this class creates.
        /// </summary>
        private readonly IMetadataService _metadataService = GroundModelModule.Container.Resolve<IMetadataService>();
        private string _saveStatusText = "";
        public ILogger? Logger { get; set; }

        public List<TOCLeafItem> SelectedLeafItems { get; set; } = new List<TOCLeafItem>();

        public TOCLeafItem SelectedLeafItem
        {
            get => _selectedLeafItem;
            set
            {
                // The check is by reference. Reselecting the same instance does not reload
                // details, but a different instance with equal content does.
                if (ReferenceEquals(_selectedLeafItem, value)) return;
                _selectedLeafItem = value;
                // Updates the detail header at once and starts loading the detail list without
                // awaiting it.
                InvalidateLeafItemDetails();
            }
        }

        /// <summary>
        /// Bound to the check-all box over the leaf list. A user change pushes the new value to
        /// every current leaf item. A change made while _suppressCheckAllAction is set only updates
        /// the box.
        /// </summary>
        public bool CheckAllLeafItems
        {
            get => _checkAllLeafItems;
            set
            {
                if (_suppressCheckAllAction)
                {
                    SetProperty(ref _checkAllLeafItems, value, () => CheckAllLeafItems);
                    return;
                }

                // SetProperty returns true only when the value actually changed, so setting the
                // same value again does not re-apply it to the items.
                if (SetProperty(ref _checkAllLeafItems, value, () => CheckAllLeafItems))
                    ApplyCheckedStateToItems(LeafItems, value);
            }
        }

        /// <summary>
        /// Sets the check-all box only when the leaf items agree. Example: three leaves all checked
        /// gives true and none checked gives false. Two checked and one unchecked returns early, so
        /// the box keeps its previous value. An empty list also leaves it unchanged.
        /// </summary>
        public void UpdateCheckAllState()
        {
            var items = LeafItems;
            if (!items.Any())
                return;

            bool allChecked = items.All(i => i.IsChecked);
            bool noneChecked = items.All(i => !i.IsChecked);
            if (!allChecked && !noneChecked)
                return;

            // Suppression stops the setter from writing the value back onto every leaf item, which
            // would be redundant because the items already hold it.
            _suppressCheckAllAction = true;
            try
            {
                SetProperty(ref _checkAllLeafItems, allChecked, () => CheckAllLeafItems);
            }
            finally
            {
                _suppressCheckAllAction = false;
            }
        }

        /// <summary>
        /// Writes IsCheckedUI on each given item. The finally block clears the propagation flag
        /// even when a setter throws, so later single-item changes are not left suppressed.
        /// </summary>
        public void ApplyCheckedStateToItems(IEnumerable<TOCLeafItem> items, bool value)
        {
            _suppressMultiSelectPropagation = true;
            try
            {
                foreach (var item in items)
                {
                    item.IsCheckedUI = value;
                }
            }
            finally
            {
                _suppressMultiSelectPropagation = false;
            }
        }

        public string Heading
        {
            get { return _heading; }
            set
            {
                SetProperty(ref _heading, value, () => Heading);
            }
        }

        /// <summary>
        /// Changed only through SetViewMode, which runs when an ACTIVE_WINDOW browser event
        /// arrives.
        /// </summary>
        public VIEW_MODE ViewMode
        {
            get { return _viewmode; }
            set
            {
                SetProperty(ref _viewmode, value, () => ViewMode);
            }
        }

        /// <summary>
        /// A single collection instance for the life of the view model. RebuildVisibleItems empties
        /// and refills it rather than replacing it, so the view stays bound to the same object.
        /// </summary>
        private ObservableCollection<TocItem> _visibleItems = new ObservableCollection<TocItem>();

        /// <summary>
        /// Detail rows for the selected leaf item. LoadLeafItemDetailsAsync replaces the whole
        /// list, and SyncLeafItemDetailsFromFileItems copies check states into it.
        /// </summary>
        private List<TOCLeafItem> _leafItemDetails = new List<TOCLeafItem>();
        /// <summary>
        /// Id of the tree item that serves as the current 2D cross-section geometry. An empty
        /// string means none. The LeafItems getter compares each leaf's id with it to set the
        /// cross-section icon.
        /// </summary>
        private string _currentCrossSectionTocItemId = "";
        #endregion

        #region Constructor
        /// <summary>
        /// Subscribes to static events of ChromePaneViewModel and MetadataService. If a viewer is
        /// already current, it fills the pane straight away so that a pane opened after a map is
        /// not left empty until the next viewer change.
        /// </summary>
        protected TOCViewModel()
        {
            Logger = GroundModelCore.Resolve<ILogger>();

            // Starts from an empty list through the setter, so VisibleItems is built empty and
            // TopLevelItems is notified before any viewer exists.
            FileItems = new List<TocItem>();

            ChromePaneViewModel.ChromePaneViewModelChanged += this.OnBrowserUpdated;
            ChromePaneViewModel.CurrentChromeChanged += this.OnCurrentChromeViewModelChanged;
            MetadataService.MetadataChanged += OnMetadataChanged;

            if (ChromePaneViewModel.CurrentChromeViewer != null)
            {
                var current = ChromePaneViewModel.CurrentChromeViewer;
                UpdateTOC(null, current);
            }


            // Static flag. It is set on the first construction and is never reset in this class.
            HasBeenCreated = true;
        }
        #endregion

        #region Create

        /// <summary>
        /// Maps the item's type string, compared with ContentItemType names, to a TocItem subclass.
        /// IMAGESERVER and RASTERLAYER both become RasterItem, and any unlisted type becomes a
        /// plain TocItemCommon. TocItem events are switched off while the constructor runs, so
        /// property assignments made during construction raise no events.
        /// </summary>
        public static TocItemCommon Create(TOCViewModel model, WPFContentItem item)
        {
            var type = item.type;

            TocItem.eventsEnabled = false;

            TocItemCommon newItem;
            if (type == ContentItemType.SEISMIC2DLAYER.ToString())
                newItem = new Seismic2DLayerItem(model, item);
            else if (type == ContentItemType.SEISMIC2DFEATURE.ToString())
                newItem = new Seismic2DFeatureItem(model, item);
            else if (type == ContentItemType.SEISMIC3DLAYER.ToString())
                newItem = new Seismic3DLayerItem(model, item);
            else if (type == ContentItemType.SEISMIC3DFEATURE.ToString())
                newItem = new Seismic3DFeatureItem(model, item);
            else if (type == ContentItemType.IMAGESERVER.ToString() || type == ContentItemType.RASTERLAYER.ToString())
                newItem = new RasterItem(model, item);
            else if (type == ContentItemType.AGSLOCALAYER.ToString())
                newItem = new AGSLocaTableItem(model, item);
            else if (type == ContentItemType.AGSLOCAFEATURE.ToString())
                newItem = new AGSLocaFeatureItem(model, item);
            else if (type == ContentItemType.AGSLOGTABLE.ToString())
                newItem = new AGSLogItem(model, item);
            else if (type == ContentItemType.AGSLOGCURVE.ToString())
                newItem = new AGSLogCurve(model, item);
            else if (type == ContentItemType.FEATURELAYER.ToString())
                newItem = new FeatureClassItem(model, item);
            else if (type == ContentItemType.FEATURE.ToString())
                newItem = new FeatureItem(model, item);
            else if (type == ContentItemType.GROUPLAYERITEM.ToString())
                newItem = new GroupLayerItem(model, item);
            else if (type == ContentItemType.INTERPRETED_HORIZONS_LAYER.ToString())
                newItem = new InterpretedHorizonsItem(model, item);
            else if (type == ContentItemType.INTERPRETED_HORIZON_FEATURE.ToString())
                newItem = new InterpretedHorizonsFeatureItem(model, item);
            else if (type == ContentItemType.WELLHEADERLAYER.ToString())
                newItem = new WellHeaderLayerItem(model, item);
            else if (type == ContentItemType.WELLHEADER.ToString())
                newItem = new WellHeaderItem(model, item);
            else if (type == ContentItemType.MAPSERVER.ToString())
                newItem = new MapServerItem(model, item);
            else if (type == ContentItemType.PETRELWELLHEADERLAYER.ToString())
                newItem = new PetrelWellHeaderLayerItem(model, item);
            else if (type == ContentItemType.PETRELWELLHEADERFEATURE.ToString())
                newItem = new PetrelWellHeaderFeatureItem(model, item);
            else if (type == ContentItemType.PETRELBOREHOLEFEATURE.ToString())
                newItem = new PetrelBoreholeItem(model, item);
            else if (type == ContentItemType.LOG.ToString())
                newItem = new PetrelLogItem(model, item);
            else if (type == ContentItemType.WELLTOP.ToString())
                newItem = new PetrelWellTopItem(model, item);
            else
                newItem = new TocItemCommon(model, item);
            // Sets the flag to true on the way out rather than restoring whatever value it had
            // before the call.
            TocItem.eventsEnabled = true;
            return newItem;
        }

        /// <summary>
        /// Climbs ParentId links until it reaches an item that can be a leaf root, and returns null
        /// if it reaches a top-level item first. Example: curve C under table T under layer L,
        /// where only L can be a root. The call returns L after two steps up.
        /// </summary>
        public TocItem GetLeafRoot(TocItem item)
        {
            if (item.CanBeLeafItemRoot())
            {
                return item;
            }
            else if (item.ParentId == null)
            {
                return null;
            }
            else
            {
                var parent = FindItemById(item.ParentId);
                return GetLeafRoot(parent);
            }
        }

        /// <summary>
        /// Any tab other than 3D, 2D or the log viewer yields VIEW_MODE_UNKNOWN.
        /// </summary>
        private void SetViewMode(TAB_PAGE tab)
        {
            if (tab == TAB_PAGE.TAB_PAGE_3D)
                ViewMode = VIEW_MODE.VIEW_MODE_3D;
            else if (tab == TAB_PAGE.TAB_PAGE_2D)
                ViewMode = VIEW_MODE.VIEW_MODE_2D;
            else if (tab == TAB_PAGE.TAB_PAGE_LOGVIEWER)
                ViewMode = VIEW_MODE.VIEW_MODE_LOGVIEWER;
            else
                ViewMode = VIEW_MODE.VIEW_MODE_UNKNOWN;
        }

        /// <summary>
        /// Converts the map layer to an id through DataServiceInfo and returns the first item with
        /// that MapLayerId, or null when none matches.
        /// </summary>
        public static TocItem FindItemFromLayer(List<TocItem> items, Layer layer)
        {
            var mapLayerId = DataServiceInfo.LayerIdFromLayer(layer);
            var found = items.Find(i => i.MapLayerId == mapLayerId);
            if (found != null)
                return found;

            return null;
        }

        /// <summary>
        /// True only in the Enabled state; every other extension state reads as false.
        /// </summary>
        public bool ExtensionIsEnabled
        {
            get { return GroundModelModule.Current.State == ExtensionState.Enabled; }
        }

        /// <summary>
        /// Enables or disables the whole pane content at once. It relies on Content being a
        /// UIElement.
        /// </summary>
        public void SetViewEnabled(bool enabled)
        {
            ((UIElement)this.Content).IsEnabled = enabled;
        }

        /// <summary>
        /// Restricts only the AGSLOCALAYER and AGSLOCAFEATURE roots; every other root, and no root
        /// at all, gives true. For those roots the leaves are enabled if an AGSLOCAFEATURE directly
        /// under the root is checked, or otherwise if an AGSLOGTABLE descends from the root.
        /// Example: a layer whose two features are unchecked and which has no log tables gives
        /// false.
        /// </summary>
        public bool CalculateLeafItemsEnabled()
        {
            if (LeafRoot == null)
            {
                return true;
            }
            else if (LeafRoot.GetContentItemType() == ContentItemType.AGSLOCALAYER ||
                     LeafRoot.GetContentItemType() == ContentItemType.AGSLOCAFEATURE)
            {
                bool anyChecked = FileItems.Exists(item => item.ParentId == LeafRoot.Id &&
                                              item.GetContentItemType() == ContentItemType.AGSLOCAFEATURE &&
                                              item.IsChecked);
                if (anyChecked)
                    return true;
                else
                    return FileItems.Exists(item => item.GetContentItemType() == ContentItemType.AGSLOGTABLE && 
                                                    DescendsFrom(LeafRoot, item));
            }
            else
            {
                return true;
            }
        }


        public void UpdateItemsEnabled()
        {
            // Tree rows are updated first, then the leaf rows, which also recomputes the
            // pane-level LeafItemsEnabled flag.
            UpdateTOCItemsEnabled();
            UpdateLeafItemsEnabled();
        }

        public void UpdateLeafItemsEnabled()
        {
            // The pane-level flag is stored before each leaf item recomputes its own enabled
            // state.
            var leafItemsEnabled = CalculateLeafItemsEnabled();
            LeafItemsEnabled = leafItemsEnabled;
            foreach (var item in LeafItems)
            {
                item.UpdateItemEnabled();
            }
        }

        public void UpdateTOCItemsEnabled()
        {
            foreach (var item in FileItems)
            {
                item.UpdateItemEnabled();
            }
        }

        public bool LeafItemsEnabled
        {
            set
            {
                SetProperty(ref LeafItemsEnabled_, value, ()=>LeafItemsEnabled);
            }

            get
            {
                return LeafItemsEnabled_;
            }
        }

        /// <summary>
        /// Always Visible. The details column is shown or hidden through LeafDetailsViewWidth
        /// instead.
        /// </summary>
        public Visibility LeafDetailsViewVisibility
        {
            get => Visibility.Visible;
        }
        /// <summary>
        /// Gives the details column one star of width only when the leaf root of the selected row
        /// has leaf details. Otherwise a zero width collapses the column.
        /// </summary>
        public GridLength LeafDetailsViewWidth
        {
            get
            {
                if (selectedTocItem == null)
                    return new GridLength(0);

                var leafRoot = GetLeafRoot(selectedTocItem);

                if (leafRoot != null && leafRoot.HasLeafDetails())
                    return new GridLength(1, GridUnitType.Star);
                else
                    return new GridLength(0);
            }
        }

        /// <summary>
        /// Stays false until UpdateLeafItemsEnabled first runs.
        /// </summary>
        bool LeafItemsEnabled_ = false;

        internal static TOCViewModel GetTOCViewModel()
        {
            // Returns null when no pane has this id, or when the pane found is not a TOCViewModel.
            var viewModel = FrameworkApplication.DockPaneManager.Find(_dockPaneID) as TOCViewModel;
            return viewModel;
        }

        public static TocItem FindItemById(List<TocItem> items, string id)
        {
            // Linear scan that returns the first item with the id, or null.
            return items.Find(item => item.Id == id);
        }

        public TocItem FindItemById(string id)
        {
            return FindItemById(FileItems, id);
        }

        /// <summary>
        /// Returns the pane to its no-viewer state. The search text and the tree filter are written
        /// to their fields directly, with manual notifications. This keeps their setters from
        /// starting a new search or expanding rows.
        /// </summary>
        public void Clear()
        {
            FileItems = new List<TocItem>();
            Heading = "";
            _searchText = string.Empty;
            NotifyPropertyChanged("SearchText");
            _searchItems.Clear();
            _showOnlyArcGISSelectedTreeItems = false;
            NotifyPropertyChanged("ShowOnlyArcGISSelectedTreeItems");
            NotifyPropertyChanged("HasAnyArcGISSelectedTreeItems");
            // Drops the leaf root and the leaf selection, then refreshes every leaf binding.
            ClearLeafViews();
            NotifyPropertyChanged("CanFindSelection");
        }

        /// <summary>
        /// Bypasses the LeafRoot and SelectedLeafItem setters, so no detail load starts.
        /// _leafItemDetails keeps its rows, but LeafItemDetails reports an empty list while the
        /// root is null.
        /// </summary>
        void ClearLeafViews()
        {
            _selectedLeafRoot = null;
            _selectedLeafItem = null;
            InvalidateLeafViews();
        }

        /// <summary>
        /// First turns off the leaf filter when none of the root's leaf items has an
        /// ArcGIS-selected owner, so the filter cannot leave the list empty. It then notifies every
        /// leaf-pane property and re-syncs the check-all box.
        /// </summary>
        void InvalidateLeafViews()
        {
            if (_showOnlyArcGISSelected && _selectedLeafRoot != null)
            {
                var leafItems = _selectedLeafRoot.GetLeafItemsSync();
                var anySelectedInOwningTreeItem = leafItems.Any(item =>
                    item.OwnerTocItem != null && item.OwnerTocItem.IsArcGISSelected);
                if (!anySelectedInOwningTreeItem)
                {
                    _showOnlyArcGISSelected = false;
                    NotifyPropertyChanged("ShowOnlyArcGISSelected");
                }
            }

            NotifyPropertyChanged("LeafItems");
            NotifyPropertyChanged("LeafItemDetails");
            NotifyPropertyChanged("LeafViewHeader");
            NotifyPropertyChanged("LeafDetailsViewHeader");
            NotifyPropertyChanged("LeafDetailsViewVisibility");
            NotifyPropertyChanged("LeafDetailsViewWidth");
            NotifyPropertyChanged("HasAnyArcGISSelectedLeafItems");
            // Runs after the notifications and reads LeafItems again, so the check-all box matches
            // the list just refreshed.
            UpdateCheckAllState();
        }

        void InvalidateLeafItemDetails()
        {
            NotifyPropertyChanged("LeafDetailsViewHeader");
            NotifyPropertyChanged("LeafDetailsViewVisibility");
            // Started without awaiting. The header updates at once, and the detail list updates
            // when the provider returns.
            LoadLeafItemDetailsAsync();
        }

        /// <summary>
        /// Resolves to an empty detail list when no leaf or leaf root is selected, or when no
        /// provider applies. Otherwise it awaits the provider's rows and notifies LeafItemDetails.
        /// </summary>
        async Task LoadLeafItemDetailsAsync()
        {
            if (_selectedLeafItem == null || _selectedLeafRoot == null)
            {
                _leafItemDetails = new List<TOCLeafItem>();
                NotifyPropertyChanged("LeafItemDetails");
                return;
            }

            // For log-table leaves the provider can be the layer of the selected tree row rather
            // than the leaf's owner, as chosen in ResolveDetailProvider.
            var provider = ResolveDetailProvider(_selectedLeafItem);
            if (provider == null)
            {
                _leafItemDetails = new List<TOCLeafItem>();
                NotifyPropertyChanged("LeafItemDetails");
                return;
            }

            var items = await provider.GetLeafDetailItems(_selectedLeafItem).ConfigureAwait(false);
            _leafItemDetails = items;
            NotifyPropertyChanged("LeafItemDetails");
        }

        /// <summary>
        /// Copies check states from the tree onto the detail rows. For each curve row, the parent
        /// table leaf takes its state from the AGSLOGTABLE tree item with the same name under the
        /// same owner. The curve takes its state from an AGSLOGCURVE tree item with the same name
        /// under a table of the same name.
        /// </summary>
        void SyncLeafItemDetailsFromFileItems()
        {
            if (_leafItemDetails == null || _leafItemDetails.Count == 0)
                return;

            foreach (var curve in _leafItemDetails)
            {
                if (curve.ItemType != ContentItemType.AGSLOGCURVE)
                    continue;

                var tableLeaf = curve.ParentLeafItem;
                var rootTocItem = tableLeaf?.OwnerTocItem;
                if (rootTocItem == null)
                    continue;

                // The table must sit directly under the leaf's owner and have the leaf's name. If
                // no such table exists, the leaf's state is left alone.
                var matchingTable = FileItems.FirstOrDefault(i =>
                    i.GetContentItemType() == ContentItemType.AGSLOGTABLE &&
                    i.ParentId == rootTocItem.Id &&
                    i.Name == tableLeaf.Name);

                if (matchingTable != null && tableLeaf.IsChecked != matchingTable.IsChecked)
                    tableLeaf.IsChecked = matchingTable.IsChecked;

                // Prefers a curve whose table sits under the same owner, and otherwise keeps the
                // first same-named curve in any layer. Example: layers A and B each hold table T
                // with curve GR, and the detail belongs to B. The loop keeps A's GR as a fallback
                // and then breaks on B's GR.
                TocItem matchingCurve = null;
                foreach (var i in FileItems)
                {
                    if (i.GetContentItemType() != ContentItemType.AGSLOGCURVE || i.Name != curve.Name)
                        continue;

                    var tableParent = parentItem(i);
                    if (tableParent == null ||
                        tableParent.GetContentItemType() != ContentItemType.AGSLOGTABLE ||
                        tableParent.Name != tableLeaf.Name)
                        continue;

                    if (tableParent.ParentId == rootTocItem.Id)
                    {
                        matchingCurve = i;
                        break;
                    }

                    if (matchingCurve == null)
                        matchingCurve = i;
                }

                if (matchingCurve != null && curve.IsChecked != matchingCurve.IsChecked)
                    curve.IsChecked = matchingCurve.IsChecked;
            }
        }

        /// <summary>
        /// Tree item whose leaf items fill the leaf pane. It is normally set through LeafRoot, but
        /// ClearLeafViews and DeleteItems clear it directly.
        /// </summary>
        TocItem _selectedLeafRoot;
        /// <summary>
        /// Filters the leaf list to items whose owner is ArcGIS-selected.
        /// </summary>
        bool _showOnlyArcGISSelected;
        /// <summary>
        /// Filters the tree rows to ArcGIS-selected items and their ancestors.
        /// </summary>
        bool _showOnlyArcGISSelectedTreeItems;
        /// <summary>
        /// Index of the outer tab. NavigateToItem sets it to 0 to return to the contents tab.
        /// </summary>
        int _selectedOuterTabIndex;


        /// <summary>
        /// When switched on while none of the root's leaves has a selected owner,
        /// InvalidateLeafViews turns it back off straight away.
        /// </summary>
        public bool ShowOnlyArcGISSelected
        {
            get => _showOnlyArcGISSelected;
            set
            {
                if (SetProperty(ref _showOnlyArcGISSelected, value, () => ShowOnlyArcGISSelected))
                    InvalidateLeafViews();
            }
        }

        /// <summary>
        /// Computed on each read, and notified only through InvalidateLeafViews.
        /// </summary>
        public bool HasAnyArcGISSelectedLeafItems
        {
            get
            {
                if (_selectedLeafRoot == null)
                    return false;

                return _selectedLeafRoot.GetLeafItemsSync()
                    .Any(item => item.OwnerTocItem != null && item.OwnerTocItem.IsArcGISSelected);
            }
        }

        /// <summary>
        /// Switching it on first expands every expandable row that has a selected descendant, so
        /// the selected rows can be reached in the filtered tree. The leaf filter is mirrored
        /// through its field, bypassing its own setter, before the leaf and tree views rebuild.
        /// </summary>
        public bool ShowOnlyArcGISSelectedTreeItems
        {
            get => _showOnlyArcGISSelectedTreeItems;
            set
            {
                if (SetProperty(ref _showOnlyArcGISSelectedTreeItems, value, () => ShowOnlyArcGISSelectedTreeItems))
                {
                    if (value && FileItems != null)
                    {
                        foreach (var item in FileItems.Where(i => i.HasSelectedDescendant && i.IsTreeExpandable))
                            item.IsExpanded = true;
                    }
                    _showOnlyArcGISSelected = value;
                    NotifyPropertyChanged("ShowOnlyArcGISSelected");
                    InvalidateLeafViews();
                    RebuildVisibleItems();
                }
            }
        }

        /// <summary>
        /// Computed on each read, and notified after each browser update and in Clear.
        /// </summary>
        public bool HasAnyArcGISSelectedTreeItems =>
            FileItems != null && FileItems.Any(i => i.IsArcGISSelected);

        /// <summary>
        /// Enables the find-selection command and is notified in the same places as
        /// HasAnyArcGISSelectedTreeItems.
        /// </summary>
        public bool CanFindSelection =>
            FileItems != null && FileItems.Any(i => i.IsArcGISSelected);

        public void FindSelection()
        {
            // The first selected item in FileItems order wins. It is revealed and scrolled to
            // without flashing.
            var selected = FileItems.FirstOrDefault(i => i.IsArcGISSelected);
            if (selected != null)
                SelectAndRevealItem(selected, flash: false, scrollTree: true);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Each change starts a new search without awaiting it. A run that is still pending
                // notices the higher generation and stops adding results.
                if (SetProperty(ref _searchText, value, () => SearchText))
                {
                    UpdateSearchItemsAsync();
                }
            }
        }

        public ObservableCollection<SearchItem> SearchItems => _searchItems;

        public int SelectedOuterTabIndex
        {
            get => _selectedOuterTabIndex;
            set => SetProperty(ref _selectedOuterTabIndex, value, () => SelectedOuterTabIndex);
        }

        /// <summary>
        /// Expands the ancestors before selecting, so the item can be among the visible rows when
        /// SelectAndRevealItem picks its scroll target. It then reselects the leaf root silently,
        /// so the tree highlights the root while the leaf pane keeps the root's items.
        /// </summary>
        void NavigateToItem(TocItem item, bool flash = true)
        {
            // Switch to Contents tab.
            SelectedOuterTabIndex = 0;

            var leafRoot = GetLeafRoot(item);
            var tocItem = leafRoot ?? item;

            // Expand all ancestors.
            ExpandAncestors(item);

            // Select and reveal the actual item (setting _selectedLeafRoot internally).
            SelectAndRevealItem(item, flash);

            // Re-select leaf root silently to keep the leaf view displaying the group.
            SelectItemSilent(tocItem);
        }

        /// <summary>
        /// TreeViewItem and LeafItem results navigate to their target and flash it. CollapsedAGS
        /// results navigate to the layer without flashing, scroll the leaf list to the table, and
        /// then flash either the table leaf or a curve detail row.
        /// </summary>
        public void NavigateToSearchItem(SearchItem item)
        {
            if (item == null)
            {
                return;
            }

            switch (item.Kind)
            {
                case SearchNavigationKind.TreeViewItem:
                case SearchNavigationKind.LeafItem:
                    // Navigate in TreeView, flash item.
                    NavigateToItem(item.TargetTocItem);
                    break;

                case SearchNavigationKind.CollapsedAGS:
                {
                    NavigateToItem(item.TargetTocItem, flash: false);

                    // LeafScrollName is set for CollapsedAGS → curve leaf items; null for AGSLOGTABLE-only results
                    string scrollName = item.LeafScrollName ?? item.Name;
                    // Example: a curve GR found in table T has LeafScrollName T. The leaf list
                    // scrolls to T and the detail row named GR flashes. A table-only result has no
                    // LeafScrollName, so the leaf with the result's own name is scrolled to and
                    // flashed.
                    var leafMatch = LeafItems.FirstOrDefault(li => li.Name == scrollName);
                    if (leafMatch != null)
                    {
                        RequestScrollLeafItemIntoView?.Invoke(leafMatch);
                        if (item.LeafScrollName == null)
                            RequestFlashLeafItem?.Invoke(leafMatch);
                    }

                    if (item.LeafScrollName != null)
                        RequestFlashLeafDetailItem?.Invoke(item.Name);

                }
                    break;
            }
        }

        /// <summary>
        /// Follows ParentId links upward and expands each parent, but never the item itself. It
        /// stops at a top-level item or at a parent id that FileItems does not hold.
        /// </summary>
        void ExpandAncestors(TocItem item)
        {
            var parent = item.ParentId != null ? FindItemById(item.ParentId) : null;
            while (parent != null)
            {
                parent.IsExpanded = true;
                parent = parent.ParentId != null ? FindItemById(parent.ParentId) : null;
            }
        }

        /// <summary>
        /// Deselects every other row and selects this one with TocItem events off, so these
        /// IsSelected changes raise no item events. Events are then set back to true regardless of
        /// their earlier value.
        /// </summary>
        void SelectItemSilent(TocItem item)
        {
            TocItem.eventsEnabled = false;
            foreach (var i in FileItems)
            {
                if (!ReferenceEquals(i, item) && i.IsSelected)
                    i.IsSelected = false;
            }
            item.IsSelected = true;
            TocItem.eventsEnabled = true;
        }

        /// <summary>
        /// Works in two passes. The first matches item names in FileItems case-insensitively. AGS
        /// tables and curves are collapsed into one result per layer, table and name, which targets
        /// the layer. The second pass asks each AGSLocaTableItem that has a provider for its
        /// virtual tables and curves, awaiting each table's curves, and checks the generation after
        /// each await.
        /// </summary>
        async Task UpdateSearchItemsAsync()
        {
            // Example: typing g and then gr starts runs 1 and 2. When run 1 resumes after an
            // await, it sees 2, returns, and adds nothing more.
            var generation = ++_searchGeneration;
            // Cleared before the empty-text check, so erasing the search text also empties the
            // results.
            _searchItems.Clear();

            if (string.IsNullOrEmpty(_searchText) || FileItems == null)
                return;

            var search = _searchText;
            var treeViewMatches = FileItems.Where(i => i.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            // Keys carry a kind prefix, so a table and a curve with the same name do not suppress
            // each other.
            var seenCollapsed = new HashSet<string>();

            foreach (var match in treeViewMatches)
            {
                var ct = match.GetContentItemType();
                if (ct == ContentItemType.AGSLOGTABLE)
                {
                    // Keyed by parent id and name. The same table name under two layers gives two
                    // results, while repeated same-named tables under one layer give a single
                    // result.
                    var key = "AGSLOGTABLE|" + match.ParentId + "|" + match.Name;
                    if (seenCollapsed.Add(key))
                    {
                        // Targets the owning layer, or the table itself when it has no parent.
                        var layer = match.ParentId != null ? FindItemById(match.ParentId) : null;
                        _searchItems.Add(new SearchItem
                        {
                            Name = match.Name,
                            Path = BuildSearchPath(layer),
                            TargetTocItem = layer ?? match,
                            Kind = SearchNavigationKind.CollapsedAGS
                        });
                    }
                }
                else if (ct == ContentItemType.AGSLOGCURVE)
                {
                    // Walks curve to table to layer. The key uses the layer id with the table and
                    // curve names, so one curve name appearing in several features of a layer is
                    // listed once per table.
                    var tableItem  = match.ParentId  != null ? FindItemById(match.ParentId)  : null;
                    var layerItem  = tableItem?.ParentId != null ? FindItemById(tableItem.ParentId) : null;
                    var key = $"AGSLOGCURVE|{layerItem?.Id}|{tableItem?.Name}|{match.Name}";
                    if (seenCollapsed.Add(key))
                    {
                        _searchItems.Add(new SearchItem
                        {
                            Name = match.Name,
                            Path = BuildSearchPath(tableItem),
                            TargetTocItem = layerItem ?? tableItem ?? match,
                            Kind = SearchNavigationKind.CollapsedAGS
                        });
                    }
                }
                else if (match.IsDisplayedInTreeView)
                {
                    // The path is built from the parent, so the row's own name appears only in
                    // Name and not in Path.
                    _searchItems.Add(new SearchItem
                    {
                        Name = match.Name,
                        Path = BuildSearchPath(match.ParentId != null ? FindItemById(match.ParentId) : null),
                        TargetTocItem = match,
                        Kind = SearchNavigationKind.TreeViewItem
                    });
                }
                else
                {
                    // Generic leaf item (e.g. Petrel well-bore holes, well tops).
                    _searchItems.Add(new SearchItem
                    {
                        Name = match.Name,
                        Path = BuildSearchPath(match.ParentId != null ? FindItemById(match.ParentId) : null),
                        TargetTocItem = match,
                        Kind = SearchNavigationKind.LeafItem
                    });
                }
            }

            // Also search AGS virtual leaf items (log curves / log tables), which are not
            // present in FileItems until the user explicitly expands an AGS layer.
            foreach (var agsLayer in FileItems.OfType<AGSLocaTableItem>())
            {
                // Layers without a provider are skipped, and so is any layer whose table list
                // throws.
                if (agsLayer.AGSProvider == null) continue;

                List<TOCLeafItem> logTables;
                try { logTables = agsLayer.GetLeafItemsSync(); }
                catch { continue; }

                foreach (var logTable in logTables)
                {
                    // A table match has no LeafScrollName, so navigating to it scrolls to and
                    // flashes the table leaf.
                    if (logTable.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var key = "AGSLOGTABLE_VIRTUAL|" + agsLayer.Id + "|" + logTable.Name;
                        if (seenCollapsed.Add(key))
                        {
                            _searchItems.Add(new SearchItem
                            {
                                Name = logTable.Name,
                                Path = BuildSearchPath(agsLayer),
                                TargetTocItem = agsLayer,
                                Kind = SearchNavigationKind.CollapsedAGS
                            });
                        }
                    }

                    List<TOCLeafItem> curves;
                    // A failure fetching one table's curves skips only that table. It still stops
                    // the whole search if a newer run has started.
                    try { curves = await agsLayer.GetLeafDetailItems(logTable); }
                    catch { if (generation != _searchGeneration) return; continue; }

                    if (generation != _searchGeneration) return;

                    foreach (var curve in curves)
                    {
                        if (curve.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;

                        var key = $"AGSLOGCURVE_VIRTUAL|{agsLayer.Id}|{logTable.Name}|{curve.Name}";
                        if (seenCollapsed.Add(key))
                        {
                            // LeafScrollName holds the table name, so navigation scrolls the leaf
                            // list to the table and flashes the curve among the details.
                            _searchItems.Add(new SearchItem
                            {
                                Name = curve.Name,
                                Path = BuildSearchPath(agsLayer) + " > " + logTable.Name,
                                TargetTocItem = agsLayer,
                                Kind = SearchNavigationKind.CollapsedAGS,
                                LeafScrollName = logTable.Name
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Joins the names from the top ancestor down to the item. Example: layer Wells under group
        /// Site gives Site &gt; Wells. A null item gives an empty string, and the walk stops at a
        /// parent id that cannot be found.
        /// </summary>
        string BuildSearchPath(TocItem item)
        {
            if (item == null)
                return string.Empty;

            var parts = new List<string>();
            var current = item;
            while (current != null)
            {
                parts.Insert(0, current.Name);
                current = current.ParentId != null ? FindItemById(current.ParentId) : null;
            }

            return string.Join(" > ", parts);
        }


        /// <summary>
        /// Wire-ups for TOC view
        /// </summary>
        /// <param name="itemId"></param>
        public void ZoomTo(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.ZOOM_TO };
            TOCEventHandler?.Invoke(this, args);
        }

        /// <summary>
        /// Like every command method here, it only raises TOCEventHandler with the id and event
        /// type. It does nothing when no handler is attached.
        /// </summary>
        public void OpenSettings(string idemId)
        {
            var args = new TOCEventArgs() { id = idemId, EventType = TOCEvent.OPEN_SETTINGS };
            TOCEventHandler?.Invoke(this, args);
        }

        /// <summary>
        /// Detail-level commands identify a curve by the AGS layer id plus the log table and curve
        /// names, rather than by a single item id.
        /// </summary>
        public void OpenDetailSettings(string agsLayerId, string logTable, string curve)
        {
            var args = new TOCEventArgs() {
                EventType = TOCEvent.OPEN_DETAIL_SETTINGS,
                id = agsLayerId,
                AGSGroup = logTable,
                AGSCurve = curve,
            };
            TOCEventHandler?.Invoke(this, args);
        }

        public void UseSpatialReference(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.USE_SPATIAL_REFERENCE };
            TOCEventHandler?.Invoke(this, args);
        }


        /// <summary>
        /// Sends the id of the item whose sub-items are to be enabled. This class does not change
        /// any check state itself.
        /// </summary>
        public void EnableAllItems(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.ENABLE_ALL_ITEMS };
            TOCEventHandler?.Invoke(this, args);

        }

        public void DisableAllItems(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.DISABLE_ALL_ITEMS };
            TOCEventHandler?.Invoke(this, args);
        }

        public void ExpandLayer(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.EXPAND_LAYER };
            TOCEventHandler?.Invoke(this, args);
        }

        public void ViewIn2D(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.VIEW_IN_2D };
            TOCEventHandler?.Invoke(this, args);
        }

        public void Set2DViewGeometry(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.SET_2D_VIEW_GEOMETRY };
            TOCEventHandler?.Invoke(this, args);
        }


        public void ViewSlices(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.VIEW_SLICES };
            TOCEventHandler?.Invoke(this, args);
        }

        public void ShowColorLegend(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.SHOW_COLOR_LEGEND };
            TOCEventHandler?.Invoke(this, args);
        }

        public void ShowItemDetails(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.OPEN_ITEM_DETAILS };
            TOCEventHandler?.Invoke(this, args);
        }

        public void ShowObjectAxis(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.SHOW_OBJECT_AXIS };
            TOCEventHandler?.Invoke(this, args);
        }

        public void HideObjectAxis(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.HIDE_OBJECT_AXIS };
            TOCEventHandler?.Invoke(this, args);
        }

        /// <summary>
        /// Uses the same layer, table and curve triple as OpenDetailSettings.
        /// </summary>
        public void ShowLogCurveAxis(string agsLayerId, string logTable, string curve)
        {
            var args = new TOCEventArgs()
            {
                EventType = TOCEvent.SHOW_LOGCURVE_AXIS,
                id = agsLayerId,
                AGSGroup = logTable,
                AGSCurve = curve,
            };
            TOCEventHandler?.Invoke(this, args);
        }

        public void HideLogCurveAxis(string agsLayerId, string logTable, string curve)
        {
            var args = new TOCEventArgs()
            {
                EventType = TOCEvent.HIDE_LOGCURVE_AXIS,
                id = agsLayerId,
                AGSGroup = logTable,
                AGSCurve = curve,
            };
            TOCEventHandler?.Invoke(this, args);
        }

        public void ViewLogs(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.VIEW_LOGS };
            TOCEventHandler?.Invoke(this, args);
        }

        public void InterpretHorizon(string itemId)
        {
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.INTERPRET_HORIZON };
            TOCEventHandler?.Invoke(this, args);
        }

        /// <summary>
        /// Set by the view. Each call site uses ?.Invoke, so scrolling and flashing do nothing
        /// until the view assigns these.
        /// </summary>
        public Action<TocItem> RequestScrollTreeItemIntoView { get; set; }
        public Action<TOCLeafItem> RequestScrollLeafItemIntoView { get; set; }
        public Action<TocItem>     RequestFlashItem             { get; set; }
        public Action<TOCLeafItem> RequestFlashLeafItem         { get; set; }
        public Action<string>      RequestFlashLeafDetailItem   { get; set; }

        /// <summary>
        /// When the item has no leaf root, the item becomes the selection and the leaf pane is
        /// cleared. Otherwise the root becomes the selection and its leaves fill the leaf pane. The
        /// tree scrolls to the item if it is a visible row and to the root if not. When the item is
        /// not the root itself, the leaf with the item's id is selected and scrolled into view.
        /// </summary>
        private void SelectAndRevealItem(TocItem item, bool flash = true, bool scrollTree = true)
        {
            var root = GetLeafRoot(item);
            if (root == null)
            {
                selectedTocItem = item;
                LeafRoot = null;
                if (scrollTree)
                    RequestScrollTreeItemIntoView?.Invoke(item);
                if (flash)
                    RequestFlashItem?.Invoke(item);
                return;
            }

            selectedTocItem = root;
            LeafRoot = root;  // triggers LeafItems refresh via existing NotifyPropertyChanged
            // Runs after LeafRoot is set, so the enabled state is computed for the new root's
            // leaves.
            UpdateLeafItemsEnabled();
            if (scrollTree)
            {
                // Example: a curve that is not shown as a tree row is missing from _visibleItems,
                // so the tree scrolls to its root layer instead.
                var scrollTarget = _visibleItems.Contains(item) ? item : root;
                RequestScrollTreeItemIntoView?.Invoke(scrollTarget);
            }

            if (root.Id != item.Id)
            {
                // Leaves are matched to the tree item by id. If none matches, the leaf selection
                // stays as the LeafRoot setter left it.
                var leafItem = LeafItems.FirstOrDefault(li => li.Id == item.Id);
                if (leafItem != null)
                {
                    SelectedLeafItem = leafItem;
                    RequestScrollLeafItemIntoView?.Invoke(leafItem);
                }
            }

            if (flash)
                RequestFlashItem?.Invoke(item);
        }

        private TocMetadataEditorViewModel? _metadataEditor;
        /// <summary>
        /// Created on first read as a placeholder with no dataset. It is replaced on each call to
        /// SetSelectedTocItemForMeta.
        /// </summary>
        public TocMetadataEditorViewModel MetadataEditor => _metadataEditor ?? (_metadataEditor = new TocMetadataEditorViewModel("(no item selected)", null, null, _metadataService, SetSaveStatus));

        public string SaveStatusText {
            get => _saveStatusText;
            // Notifies on every assignment, even when the text is unchanged.
            private set { _saveStatusText = value; NotifyPropertyChanged("SaveStatusText"); }
        }

        /// <summary>
        /// Passed to each metadata editor as its callback for reporting save status.
        /// </summary>
        private void SetSaveStatus(string text)
        {
            SaveStatusText = text;
        }

        /// <summary>
        /// Remembered so that OnMetadataChanged can rebuild the editor for the same item.
        /// </summary>
        private TocItem? _selectedTocItemForMeta;

        /// <summary>
        /// An item with a MapLayerId is mapped to a DatasetKey, resolved to its canonical key, and
        /// its metadata is fetched. A null item, or one without a layer id, yields an editor with a
        /// null key, null metadata and the placeholder name. A new editor is created on every call.
        /// </summary>
        internal void SetSelectedTocItemForMeta(TocItem item)
        {
            _selectedTocItemForMeta = item;
            var targetKey = item?.MapLayerId != null ? new DatasetKey(item.MapLayerId) : null;

            DatasetKey? dk = targetKey != null ? _metadataService.ResolveToCanonical(targetKey) : null;
            var md = dk != null ? _metadataService.Get(dk) : null;
            _metadataEditor = new TocMetadataEditorViewModel(item?.Name ?? "(no item selected)", dk, md, _metadataService, SetSaveStatus);
            NotifyPropertyChanged("MetadataEditor");
        }

        /// <summary>
        /// Marshals onto the WPF dispatcher with a synchronous Invoke, so the caller waits until
        /// every item has refreshed and the editor has been rebuilt.
        /// </summary>
        private void OnMetadataChanged()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var item in FileItems)
                {
                    item.RefreshMetadataDisplay();
                }
                // Refresh metadata editor for the current item
                SetSelectedTocItemForMeta(_selectedTocItemForMeta);
            });
        }

        public void SelectedLeafItemChanged(TOCLeafItem item)
        {
            SelectedLeafItem = item;
        }


        /// <summary>
        /// Returns the names of checked descendants of the given type, with one entry per name.
        /// Example: two checked tables named T under different features of one layer give a single
        /// T.
        /// </summary>
        public List<string> GetDistinctCheckedSubChildren(TocItem parentItem, ContentItemType contentItemType)
        {
            var list = FileItems
                .Where(item => item.GetContentItemType() == contentItemType && item.IsChecked && DescendsFrom(parentItem, item))
                .DistinctBy(item => item.Name)
                .Select(item => item.Name).ToList();

            return list;
        }

        /// <summary>
        /// Returns null when the owner has no leaf details. Leaves other than log tables use their
        /// owner. Log-table leaves use the layer behind the selected tree row: the row itself for
        /// AGSLOCALAYER, and its parent for AGSLOCAFEATURE and WELLHEADER. A failed cast there
        /// yields null, which gives an empty detail list.
        /// </summary>
        private TocItem ResolveDetailProvider(TOCLeafItem leafItem)
        {
            var owner = leafItem.OwnerTocItem;
            if (owner == null || !owner.HasLeafDetails())
                return null;

            if (leafItem.ItemType != ContentItemType.AGSLOGTABLE)
                return owner;

            if (selectedTocItem == null)
                // fallback in case logic doesn't work out as expected
                return owner;

            var type = selectedTocItem.GetContentItemType();
            return type switch
            {
                ContentItemType.AGSLOCALAYER => selectedTocItem as AGSLocaTableItem,
                ContentItemType.AGSLOCAFEATURE => parentItem(selectedTocItem) as AGSLocaTableItem,
                ContentItemType.WELLHEADER => parentItem(selectedTocItem) as WellHeaderLayerItem,
                _ => owner,
            };
        }

        /// <summary>
        /// Used for the leaf header with the root's type and for the details header with the leaf's
        /// type. Rasters get an empty title and unlisted types get Items.
        /// </summary>
        public static string LeafViewPaneTitle(ContentItemType parentType)
        {
            var title = parentType switch
            {
                ContentItemType.AGSLOCALAYER => "Log Tables",
                ContentItemType.WELLHEADERLAYER => "Log Tables",
                ContentItemType.AGSLOGTABLE => "Log Curves",
                ContentItemType.FEATURELAYER => "Features",
                ContentItemType.SEISMIC2DLAYER => "Seismic 2D Lines",
                ContentItemType.SEISMIC3DLAYER => "Seismic 3D Volumes",
                ContentItemType.INTERPRETED_HORIZONS_LAYER => "Interpretations",
                ContentItemType.PETRELWELLHEADERLAYER => "Logs",
                ContentItemType.RASTERLAYER => string.Empty,
                _ => "Items",
            };
            return title;
        }

        public void updateLeafViewCurrentCrossSection()
        {
            // Only re-notifies LeafItems. The getter then recomputes each leaf's cross-section
            // icon from the current id.
            NotifyPropertyChanged("LeafItems");
        }

        public void DeleteSelectedItem(string itemId)
        {
            // Only raises the DELETE event; FileItems is not changed here.
            var args = new TOCEventArgs() { id = itemId, EventType = TOCEvent.DELETE };
            TOCEventHandler?.Invoke(this, args);
        }

        /// <summary>
        /// Show the DockPane.
        /// </summary>
        internal static void Show()
        {
            // Does nothing when the pane has not been found.
            DockPane pane = FrameworkApplication.DockPaneManager.Find(_dockPaneID);
            if (pane == null)
                return;
            pane.Activate();
        }

        // GETS/SETS
        //
        public List<TocItem> FileItems
        {
            get { return _fileItems; }
            set
            {
                // TopLevelItems is notified and the row subscriptions are renewed even when the
                // same list instance is assigned again, which is what DeleteItems does.
                SetProperty(ref _fileItems, value, () => FileItems);
                NotifyPropertyChanged("TopLevelItems");
                SubscribeVisibleItemsRebuild();
            }
        }

        /// <summary>
        /// Gathers direct children first and then recurses into each of them. Example: root with
        /// children A and B, where A has A1, gives A, B, A1. Each level scans the whole of
        /// FileItems.
        /// </summary>
        public List<TocItem> GetAllDescendants(TocItem parentItem)
        {
            var descendants = new List<TocItem>();

            // Get direct children of this item
            var directChildren = FileItems.Where(item => item.ParentId == parentItem.Id).ToList();

            // Add direct children to our result
            descendants.AddRange(directChildren);

            // Recursively get all children of each direct child
            foreach (var child in directChildren)
            {
                var grandChildren = GetAllDescendants(child);
                descendants.AddRange(grandChildren);
            }

            return descendants;
        }

        /// <summary>
        /// Builds one leaf per distinct AGSLOGTABLE name among the root's descendants. Each leaf
        /// takes its check state from the first table with that name. Example: T under F1,
        /// unchecked, and T under F2, checked, give one leaf T that is unchecked when F1's T comes
        /// first.
        /// </summary>
        internal static List<TOCLeafItem> BuildLogTableLeafItems(TOCViewModel model, TocItem root)
        {
            var descendants = model.GetAllDescendants(root);
            var tables = descendants
                .Where(item => item.GetContentItemType() == ContentItemType.AGSLOGTABLE)
                .ToList();

            var leafItems = tables
                .Select(item => item.Name)
                .Distinct()
                .ToList()
                .Select(name => TOCLeafItem.Create(model, root, name, root.Id, ContentItemType.AGSLOGTABLE, false));

            var leafItemList = leafItems.ToList();
            foreach (var leafItem in leafItemList)
            {
                var table = tables.FirstOrDefault(t => t.Name == leafItem.Name);
                if (table != null)
                    leafItem.IsChecked = table.IsChecked;
            }

            return leafItemList;
        }

        public IEnumerable<TocItem> TopLevelItems
        {
            get
            {
                // Returns a lazy query, so each enumeration reflects the current contents of
                // FileItems.
                if (FileItems == null || FileItems.IsNullOrEmpty())
                {
                    return new List<TocItem>();
                }
                else
                {
                    var result = FileItems.Where(item => item.ParentId == null);
                    return result;
                }
            }
        }

        // Flat list of rows currently displayed in the TreeListView, computed
        // by walking the tree and including only items whose ancestors are all
        // expanded.
        public ObservableCollection<TocItem> VisibleItems => _visibleItems;

        /// <summary>
        /// Depth-first walk from the top-level items that records each row's depth. It descends
        /// only into expandable rows that are expanded. With the tree filter on, a row and its
        /// whole subtree are skipped unless the row is selected or has a selected descendant.
        /// </summary>
        private void RebuildVisibleItems()
        {
            var newList = new List<TocItem>();
            void Walk(IEnumerable<TocItem> items, int depth)
            {
                foreach (var item in items)
                {
                    if (_showOnlyArcGISSelectedTreeItems &&
                        !item.IsArcGISSelected &&
                        !item.HasSelectedDescendant)
                        continue;
                    item.Depth = depth;
                    newList.Add(item);
                    if (item.IsTreeExpandable && item.IsExpanded)
                        Walk(Children(item), depth + 1);
                }
            }
            Walk(TopLevelItems, 0);

            // Built into a temporary list first, so the walk never reads a half-cleared
            // collection. The clear and the adds each raise a collection notification.
            _visibleItems.Clear();
            foreach (var entry in newList)
            {
                _visibleItems.Add(entry);
            }
        }

        /// <summary>
        /// Removes the handler before adding it, so repeated calls leave each row subscribed
        /// exactly once. The rebuild afterwards reflects the new list.
        /// </summary>
        private void SubscribeVisibleItemsRebuild()
        {
            if (FileItems == null) return;
            foreach (var item in FileItems)
            {
                item.PropertyChanged -= OnTocItemPropertyChangedForVisible;
                item.PropertyChanged += OnTocItemPropertyChangedForVisible;
            }
            RebuildVisibleItems();
        }

        private void OnTocItemPropertyChangedForVisible(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only expansion changes alter which rows are visible. Selection-driven filtering is
            // rebuilt explicitly at the end of OnBrowserUpdated.
            if (e.PropertyName == "IsExpanded")
                RebuildVisibleItems();
        }

        /// <summary>
        /// Called for a row the user picked in the tree, so there is no flash and no scroll. It
        /// also loads the metadata editor for the row.
        /// </summary>
        public void TreeListViewItemSelected(TocItem item)
        {
            if (item != null)
            {
                SelectAndRevealItem(item, flash: false, scrollTree: false);
                SetSelectedTocItemForMeta(item);
            }
        }

        public TocItem LeafRoot
        {
            get { return _selectedLeafRoot; }
            private set {
                // Compared by Id, so a new instance with the same id keeps the old instance and
                // triggers no refresh.
                if (_selectedLeafRoot?.Id == value?.Id) return;
                _selectedLeafRoot = value;
                // Clearing the field directly skips the detail reload. The previous details stay
                // stored until the next load.
                _selectedLeafItem = null;
                InvalidateLeafViews();
            }
        }

        // A virtual property to get leafviews, because show-only-ArcGIS-selected currently doesn't
        // result in actual items stored.
        public List<TOCLeafItem> LeafItems
        {
            get
            {
                // Empty when no root is selected or when the root is no longer in FileItems, for
                // example after it was deleted.
                if (_selectedLeafRoot == null)
                    return new List<TOCLeafItem>();

                if (FindItemById(_selectedLeafRoot.Id) == null)
                    return new List<TOCLeafItem>();

                var items = _selectedLeafRoot.GetLeafItemsSync();

                if (_showOnlyArcGISSelected)
                {
                    items = items.Where(item => item.OwnerTocItem != null && item.OwnerTocItem.IsArcGISSelected).ToList();
                }

                foreach (var item in items)
                {
                    // Only the leaf whose id equals the cross-section id shows the icon. The
                    // marker is rewritten on every read.
                    item.CurrentCrossSectionIconVisibility = item.Id == _currentCrossSectionTocItemId ? Visibility.Visible : Visibility.Collapsed;
                }
                return items;
            }
        }

        public List<TOCLeafItem> LeafItemDetails
        {
            get
            {
                // The stored details are exposed only while a leaf root is selected.
                if (_selectedLeafRoot != null)
                    return _leafItemDetails;

                return new List<TOCLeafItem>();
            }
        }

        public string LeafViewHeader
        {
            get
            {
                if (_selectedLeafRoot != null)
                {
                    return LeafViewPaneTitle(_selectedLeafRoot.GetContentItemType());
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string LeafDetailsViewHeader
        {
            get
            {
                if (_selectedLeafItem != null)
                {
                    return LeafViewPaneTitle(_selectedLeafItem.ItemType);
                }
                else
                {
                    return string.Empty;
                }
            }
        }


        public string CurrentCrossSectionTocItemId
        {
            get
            {
                return _currentCrossSectionTocItemId;
            }

            // Does not refresh the leaf list itself. Each caller here follows it with
            // updateLeafViewCurrentCrossSection.
            set
            {
                SetProperty(ref _currentCrossSectionTocItemId, value, ()=>CurrentCrossSectionTocItemId);
            }
        }
        #endregion

        #region Event Handling
        public void OnMapPropertyChanged(Map map)
        {
            // Renames the heading only when the changed map is the one shown by the current
            // viewer.
            if (map.URI == currentMapUri)
            {
                updateHeading(map.Name);
            }
        }

        /// <summary>
        /// Map URI of the current viewer, recorded by UpdateTOC and compared in
        /// OnMapPropertyChanged.
        /// </summary>
        string currentMapUri = string.Empty;

        public void UpdateTOC(ChromePaneViewModel? previous, ChromePaneViewModel? newCurrent)
        {
            // the pane references a global list of items, so no need to use 'previous' here
            if (newCurrent == null)
            {
                // CLEAR
                Clear();
                return;
            }

            // Assigns the viewer's own list instance, so later changes made in place, such as
            // removals in DeleteItems, act on the viewer's list too.
            FileItems = newCurrent.FileItems;
            // whenever the tab is activated, or the open windows' list changed, we need to update the Heading accordingly
            var uri = newCurrent.GetMapUri();
            currentMapUri = uri;
            // The heading comes from the caption of the pane registered for the viewer's map URI.
            var pane = GroundModelModule.FindPaneByURI(uri);
            var name = pane.Caption;
            updateHeading(name);
        }

        private void updateHeading(string? mapname)
        {
            Heading = mapname;
        }
        List<TocItem> _fileItems;

        /// <summary>
        /// Static and public, so code anywhere can check whether an instance has been constructed.
        /// </summary>
        public static bool HasBeenCreated = false;

        public void OnCurrentChromeViewModelChanged(object sender, EventArgs e)
        {
            if (sender == null)
            {
                // CLEAR
                Clear();
                return;
            }

            // A non-null sender is expected to come with CurrentChromeChangedEventArgs holding the
            // previous and new viewers.
            var args = e as CurrentChromeChangedEventArgs;
            ChromePaneViewModel previous = args.previous;
            ChromePaneViewModel newCurrent = args.newCurrent;

            UpdateTOC(previous, newCurrent);
        }

        public static List<WPFContentItem> SubtractItems(List<WPFContentItem> A, List<TocItem> B)
        {
            // Returns the entries of A whose id occurs nowhere in B. Example: A holds ids 1, 2, 3
            // and B holds 2, which gives 1 and 3. The cost is the product of the two list sizes.
            var result = A.Where(incoming => !B.Any(existing => existing.Id == incoming.id))
            .ToList();
            return result;
        }

        public static List<TocItem> SubtractItems(List<TocItem> A, List<WPFContentItem> B)
        {
            // The mirror of the overload above: keeps the tree items that have no matching content
            // item id.
            var result = A.Where(incoming => !B.Any(existing => existing.id == incoming.Id))
                .ToList();
            return result;
        }


        /// <summary>
        /// Climbs from potentialChild until its ParentId equals item.Id. Example: layer L, table T
        /// under L, curve C under T. DescendsFrom(L, C) steps from C to T, sees T's parent is L and
        /// returns true. DescendsFrom(T, L) reaches L, which has no parent, and returns false.
        /// </summary>
        public bool DescendsFrom(TocItem item, TocItem potentialChild)
        {
            while (potentialChild != null && potentialChild.ParentId != null && item.Id != potentialChild.ParentId)
                potentialChild = parentItem(potentialChild);

            return potentialChild != null && potentialChild.ParentId == item.Id;
        }

        public TocItem parentItem(TocItem child)
        {
            // Top-level items have no parent. An id missing from FileItems also returns null.
            if (child.ParentId == null)
                return null;

            var parentItem = FileItems.
                FirstOrDefault(item => item.Id == child.ParentId);
            return parentItem;
        }

        public IEnumerable<TocItem> Children(TocItem parent)
        {
            // Lazy, in FileItems order, and re-evaluated on each enumeration.
            var children = FileItems.Where(item => item.ParentId == parent.Id);
            return children;
        }

        /// <summary>
        /// Walk every ArcGIS-selected TocItem up its ancestor chain, marking
        /// each ancestor as having a selected descendant. Also applied at the
        /// end of OnBrowserUpdated so programmatic SetProperty(... IsArcGISSelected)
        /// calls (which do not fire PropertyChanged while TocItem.eventsEnabled
        /// is false during the batch) still propagate the flag.
        /// </summary>
        private void PropagateArcGISSelectionUpward()
        {
            // Clears the flag everywhere first, so ancestors of items that are no longer selected
            // lose it. Example: selecting curve C under T under L marks T and L, while C itself is
            // not marked.
            foreach (var item in FileItems) item.HasSelectedDescendant = false;
            foreach (var sel in FileItems.Where(i => i.IsArcGISSelected))
            {
                for (var ancestor = parentItem(sel); ancestor != null; ancestor = parentItem(ancestor))
                    ancestor.HasSelectedDescendant = true;
            }
        }

        private void DeleteItems(ChromePaneViewModel chromeModel, List<WPFContentItem> items)
        {
            // Removes in place from the current list instance, which the viewer may share, and
            // then assigns it back to run the setter's notifications and resubscription.
            var newFileItemsList = FileItems;
            foreach (var item in items)
            {
                newFileItemsList.RemoveAll(tocItem => tocItem.Id == item.id);
            }
            FileItems = newFileItemsList;

            // Clear leaf pane if its root was deleted
            if (_selectedLeafRoot != null && FindItemById(_selectedLeafRoot.Id) == null)
            {
                _selectedLeafRoot = null;
                _selectedLeafItem = null;
            }

            // The search is rerun without awaiting, so results for deleted items disappear.
            UpdateSearchItemsAsync();
            InvalidateLeafViews();
        }

        // TOCViewModel doesn't care what type of TocItem is mentioned in this list
        // e.g. a log is just an item in the list like a 3D slice is an item in the list
        public void OnBrowserUpdated(object sender, EventArgs e)
        {
            // Saves the previous flag value and restores it in finally, so a nested call leaves
            // the outer call's value intact.
            bool savedApplyingUpdate = TocItem.isApplyingBrowserUpdate;
            TocItem.isApplyingBrowserUpdate = true;
            try
            {
                // Events stay off for the whole dispatch below and are turned back on before the
                // selection flags are propagated.
                TocItem.eventsEnabled = false;

                var chromeModel = sender as ChromePaneViewModel;
                // Read before the args are dispatched; the value is not used further in this
                // method.
                var viewMode = chromeModel.ViewMode;

                var browserArgs = e as BrowserEventArgs;

                // Handled separately from the else-if chain below. Every item loses focus, and
                // then each highlighted item that is found is navigated to. When several items are
                // highlighted, the last one is left selected.
                if (browserArgs.EventType == BrowserObserverEvent.ITEM_HIGHLIGHTED)
                {
                    // UNFLASH  all items
                    var items = chromeModel.FileItems;
                    foreach (var item in items)
                    {
                        item.IsFocused = false;
                    }

                    foreach (var highlightedItem in browserArgs.Items)
                    {
                        TocItem foundItem = items.Find(i => i.Id == highlightedItem.id);
                        if (foundItem != null)
                        {
                            NavigateToItem(foundItem);
                        }
                    }
                }
                // Adds nothing to FileItems. It re-notifies and resubscribes so that rows already
                // in the list show up and react to expansion.
                if (browserArgs.EventType == BrowserObserverEvent.ITEM_CREATED)
                {
                    NotifyPropertyChanged("FileItems");
                    NotifyPropertyChanged("TopLevelItems");
                    SubscribeVisibleItemsRebuild();
                    InvalidateLeafViews();
                }
                else if (browserArgs.EventType == BrowserObserverEvent.ITEM_UPDATED)
                {
                    // Looks up each changed entry in the sending viewer's list and applies it to
                    // the TocItem through Update. Ids that are not found are ignored.
                    var changedList = browserArgs.Items;
                    var items = chromeModel.FileItems;
                    foreach (var wpfItem in changedList)
                    {
                        TocItem tocItem = items.Find(i => i.Id == wpfItem.id);
                        if (tocItem != null)
                            tocItem.Update(wpfItem);
                    }

                    NotifyPropertyChanged("FileItems");
                    SubscribeVisibleItemsRebuild();
                    InvalidateLeafViews();
                }
                else if (browserArgs.EventType == BrowserObserverEvent.ITEM_DELETED)
                {
                    var removedList = browserArgs.Items;
                    DeleteItems(chromeModel, removedList);
                }
                else if (browserArgs.EventType == BrowserObserverEvent.CROSS_SECTION_SET)
                {
                    // A payload that is not a SimpleContentItem is ignored.
                    var item = (browserArgs.payload as SimpleContentItem);
                    if (item != null)
                    {
                        CurrentCrossSectionTocItemId = item.Id;
                        updateLeafViewCurrentCrossSection();
                    }
                }
                else if (browserArgs.EventType == BrowserObserverEvent.ACTIVE_WINDOW)
                {
                    // Sets the view mode from the active tab. The cross-section id stays empty
                    // unless the tab is 2D and has View2DProperties. Check states are then matched
                    // to the window's list.
                    var window = browserArgs.payload as ActiveWindow;
                    var tabType = window.payload.windowType;
                    SetViewMode(tabType);

                    string crossSectionTocItemId = string.Empty;
                    if (tabType == TAB_PAGE.TAB_PAGE_2D)
                    {
                        var properties = window.payload.windowProperties as View2DProperties;
                        if (properties != null)
                            crossSectionTocItemId = properties.crossSectionGeometryTocItemId;
                    }
                    CurrentCrossSectionTocItemId = crossSectionTocItemId;
                    updateLeafViewCurrentCrossSection();

                    // Batch check state updates to avoid one FileItems notification per item.
                    var checkedIds = new HashSet<string>(
                        window.payload.checkedItems.Where(i => i.Checked).Select(i => i.Id));
                    bool anyChanged = false;
                    // Restores the earlier value rather than forcing it on, since the enclosing
                    // code already turned events off.
                    bool savedEventsEnabled = TocItem.eventsEnabled;
                    TocItem.eventsEnabled = false;
                    try
                    {
                        foreach (var item in FileItems)
                        {
                            bool shouldBeChecked = checkedIds.Contains(item.Id);
                            if (item.IsChecked != shouldBeChecked)
                            {
                                item.IsChecked = shouldBeChecked;
                                anyChanged = true; // don't notify per item
                            }
                        }
                    }
                    finally { TocItem.eventsEnabled = savedEventsEnabled; }
                    if (anyChanged)
                        NotifyPropertyChanged("FileItems");

                    // Runs after the tree checks are synced, so the detail rows pick up the new
                    // states before the leaf views and enabled states are recomputed.
                    SyncLeafItemDetailsFromFileItems();
                    InvalidateLeafViews();
                    UpdateItemsEnabled();
                }

                // Turned on unconditionally after any event type, before the selection flags are
                // propagated.
                TocItem.eventsEnabled = true;
                PropagateArcGISSelectionUpward();
                NotifyPropertyChanged("CanFindSelection");
                NotifyPropertyChanged("HasAnyArcGISSelectedTreeItems");
                // Rebuilt last, so the tree filter sees the freshly propagated
                // HasSelectedDescendant flags.
                RebuildVisibleItems();
            }
            finally
            {
                TocItem.isApplyingBrowserUpdate = savedApplyingUpdate;
            }
        }
        #endregion
    }
}
