using ArcGIS.Desktop.Framework.Contracts;
using Autofac;
using Cyvelio.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvelio
{
    /// <summary>
    /// A node of the viewer's table of contents: one item the viewer reports (group, layer,
    /// feature, log table, curve ...), with the check, expand, focus and selection state the tree
    /// shows. The viewer pane keeps the items in its FileItems list and links each to its parent.
    /// </summary>
    internal abstract class TocItem : PropertyChangedBase, IdItem
    {
        /// <summary>
        /// While false, state changes raise no TOC events, so state taken from the viewer is not
        /// sent back to it.
        /// </summary>
        public static bool eventsEnabled = true;

        /// <summary>True while TOCViewModel applies an update that came from the viewer.</summary>
        public static bool isApplyingBrowserUpdate = false;

        /// <summary>Raised by InvokeEvent; the viewer panes pass the event on to their page.</summary>
        public static event EventHandler TocItemEvent;

        private TOCViewModel _model;
        private bool _isChecked;
        private bool _isExpanded;
        private bool _isSelected;
        private bool _isFocused;
        private bool _isArcGISSelected;
        private bool _hasSelectedDescendant;
        private int _depth;

        internal readonly List<TocItem> ChildItems = new List<TocItem>();

        protected TocItem(TOCViewModel model, WPFContentItem item)
        {
            _model = model;
            Id = item.id;
            Update(item);
        }

        /// <summary>The table-of-contents pane; taken when it exists if none was given.</summary>
        protected TOCViewModel model => _model ??= TOCViewModel.HasBeenCreated ? TOCViewModel.GetTOCViewModel() : null;

        public string Id { get; }
        public string ParentId { get; private set; }
        public string Name { get; private set; }
        public string type { get; private set; }
        public string URL { get; private set; }
        public string MapLayerId { get; private set; }

        public IEnumerable<TocItem> Children => ChildItems;

        /// <summary>Raises the TOC event unless events are off; item may be null.</summary>
        public static void InvokeEvent(TocItem item, TOCEventArgs args)
        {
            if (eventsEnabled)
                TocItemEvent?.Invoke(item, args);
        }

        public ContentItemType GetContentItemType() =>
            Enum.TryParse(type, out ContentItemType t) ? t : ContentItemType.UNKNOWN;

        /// <summary>Takes the state the viewer reports for this item.</summary>
        public void Update(WPFContentItem item)
        {
            ParentId = item.parentId;
            Name = item.name;
            type = item.type;
            URL = item.url;
            MapLayerId = item.mapLayerId;
            IsChecked = item.Checked;
            IsExpanded = item.Expanded;
            IsFocused = item.Focused;
            IsArcGISSelected = item.ArcGISSelected;
            NotifyPropertyChanged(nameof(Name));
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (SetProperty(ref _isChecked, value, () => IsChecked) && !isApplyingBrowserUpdate)
                    InvokeEvent(this, new TOCEventArgs { EventType = TOCEvent.CHECKED, id = Id, LayerId = MapLayerId, Checked = value });
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (SetProperty(ref _isExpanded, value, () => IsExpanded) && !isApplyingBrowserUpdate)
                    InvokeEvent(this, new TOCEventArgs { EventType = TOCEvent.EXPANDED, id = Id, LayerId = MapLayerId, Expanded = value });
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value, () => IsSelected);
        }

        public bool IsFocused
        {
            get => _isFocused;
            set => SetProperty(ref _isFocused, value, () => IsFocused);
        }

        /// <summary>The item's features are selected in the ArcGIS map.</summary>
        public bool IsArcGISSelected
        {
            get => _isArcGISSelected;
            set => SetProperty(ref _isArcGISSelected, value, () => IsArcGISSelected);
        }

        public bool HasSelectedDescendant
        {
            get => _hasSelectedDescendant;
            set => SetProperty(ref _hasSelectedDescendant, value, () => HasSelectedDescendant);
        }

        /// <summary>The row's indent level in the tree.</summary>
        public int Depth
        {
            get => _depth;
            set => SetProperty(ref _depth, value, () => Depth);
        }

        /// <summary>
        /// In the log viewer only log tables and curves, the well and borehole layers holding
        /// them, and rasters can be used; in the 2D and 3D views every item.
        /// </summary>
        public bool ItemEnabled
        {
            get
            {
                if (model == null || model.ViewMode != VIEW_MODE.VIEW_MODE_LOGVIEWER)
                    return true;
                switch (GetContentItemType())
                {
                    case ContentItemType.AGSLOCALAYER:
                    case ContentItemType.AGSLOCAFEATURE:
                    case ContentItemType.AGSLOGTABLE:
                    case ContentItemType.AGSLOGCURVE:
                    case ContentItemType.WELLHEADERLAYER:
                    case ContentItemType.WELLHEADER:
                    case ContentItemType.RASTERLAYER:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public void UpdateItemEnabled()
        {
            NotifyPropertyChanged(nameof(ItemEnabled));
        }

        /// <summary>The vertical domain and unit stored for the item's dataset, as the tree shows them.</summary>
        public string MetadataDisplay
        {
            get
            {
                if (MapLayerId == null || GroundModelModule.Container == null)
                    return null;
                var service = GroundModelModule.Container.Resolve<IMetadataService>();
                var md = service.Get(service.ResolveToCanonical(new DatasetKey(MapLayerId)));
                if (md == null)
                    return null;
                return string.Join(" ", new[] { md.DomainDisplay, md.UnitDisplay }.Where(s => !string.IsNullOrEmpty(s)));
            }
        }

        public void RefreshMetadataDisplay()
        {
            NotifyPropertyChanged(nameof(MetadataDisplay));
        }

        public virtual bool IsDisplayedInTreeView => false;
        public virtual bool IsTreeExpandable => false;
        public virtual bool CanBeLeafItemRoot() => false;
        public virtual bool HasLeafDetails() => false;
        public virtual List<TOCLeafItem> GetLeafItemsSync() => new List<TOCLeafItem>();
        public virtual Task<List<TOCLeafItem>> GetLeafDetailItems(TOCLeafItem leafItem) => Task.FromResult(new List<TOCLeafItem>());

        public override string ToString() => Name;
    }
}
