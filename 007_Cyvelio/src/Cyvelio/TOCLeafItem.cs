/*
 * A leaf node in a table-of-contents tree, owned either by a TocItem or by another leaf. Its
 * enabled and checked state are read from and pushed to the shared TOCViewModel. The static Create
 * factories build leaves with TocItem events switched off. IsChecked changes the value with
 * property notifications only, while IsCheckedUI, the user-facing path, also raises TOCEvents by
 * item type. After those events, IsCheckedUI copies the value to other selected leaves and
 * refreshes the model's check-all state.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio.GroundModel.Core.API.Icds;
using System;
using System.Linq;
using System.Windows;

namespace Cyvelio
{
    internal class TOCLeafItem : PropertyChangedBase, IdItem
    {
        /// <summary>
        /// Shared view model; ItemEnabled, MenuSettingsEnabled and IsCheckedUI read its view mode,
        /// leaf-enabled flag, selection and file items.
        /// </summary>
        internal TOCViewModel model;

        private bool _isFocused;
        private Visibility _currentCrossSectionIconVisibility = Visibility.Hidden;

        public string Name { get; set; }
        public string Id { get; set; }
        public ContentItemType ItemType { get; set; }
        public TocItem OwnerTocItem { get; set; }
        public TOCLeafItem ParentLeafItem { get; set; }

        /// <summary>
        /// Builds a leaf directly under a TocItem, so ParentLeafItem stays null. The checked state
        /// is only assigned when true, because the field already defaults to false.
        /// </summary>
        private TOCLeafItem(TOCViewModel model_, TocItem owner, string name, string id, ContentItemType itemType, bool isChecked)
        {
            model = model_;
            Name = name;
            Id = id;
            ItemType = itemType;
            OwnerTocItem = owner;
            if (isChecked) IsChecked = isChecked;
        }

        /// <summary>
        /// Builds a child leaf, such as a curve under a log table, so OwnerTocItem stays null and
        /// the owner is reached through ParentLeafItem.
        /// </summary>
        private TOCLeafItem(TOCViewModel model_, TOCLeafItem parent, string name, string id, ContentItemType itemType, bool isChecked)
        {
            model = model_;
            Name = name;
            Id = id;
            ItemType = itemType;
            ParentLeafItem = parent;
            if (isChecked) IsChecked = isChecked;
        }

        /// <summary>
        /// Computed on each read with no backing field. It is false whenever the model disables
        /// leaves, true in 2D and 3D, and false in any other mode except the log viewer. In the log
        /// viewer only log tables, log curves and raster layers are enabled, so a feature leaf in
        /// log viewer mode returns false.
        /// </summary>
        public bool ItemEnabled
        {
            get
            {
                var leafEnabled = model.LeafItemsEnabled;
                if (!leafEnabled) return false;
                switch (model.ViewMode)
                {
                    case VIEW_MODE.VIEW_MODE_2D:
                    case VIEW_MODE.VIEW_MODE_3D:
                        return leafEnabled;
                    case VIEW_MODE.VIEW_MODE_LOGVIEWER:
                        switch (ItemType)
                        {
                            case ContentItemType.AGSLOGTABLE:
                            case ContentItemType.AGSLOGCURVE:
                            case ContentItemType.RASTERLAYER:
                                return true;
                            default:
                                return false;
                        }
                    default:
                        return false;
                }
            }
        }

        public bool IsFocused
        {
            get => _isFocused;
            set => SetProperty(ref _isFocused, value, () => IsFocused);
        }

        public Visibility CurrentCrossSectionIconVisibility
        {
            get => _currentCrossSectionIconVisibility;
            set => SetProperty(ref _currentCrossSectionIconVisibility, value, () => CurrentCrossSectionIconVisibility);
        }

        /// <summary>
        /// The settings menu is offered only for checked leaves outside the log viewer.
        /// </summary>
        public bool MenuSettingsEnabled => IsChecked && model.ViewMode != VIEW_MODE.VIEW_MODE_LOGVIEWER;

        /// <summary>
        /// Because ItemEnabled has no stored value, the binding only updates when this is called
        /// after the model's view mode or leaf-enabled flag changes.
        /// </summary>
        public void UpdateItemEnabled()
        {
            NotifyPropertyChanged("ItemEnabled");
        }

        /// <summary>
        /// Raises only the IsCheckedUI notification, refreshing the bound check box without
        /// changing the value.
        /// </summary>
        public void UpdateIsChecked()
        {
            NotifyPropertyChanged("IsCheckedUI");
        }

        public static TOCLeafItem Create(TOCViewModel model_, TocItem owner, string name, string id, ContentItemType itemType, bool isChecked = false)
        {
            // The static flag is turned off so that assigning the initial checked state in the
            // constructor raises no TOC events, and it is turned back on afterwards.
            TocItem.eventsEnabled = false;
            var li = new TOCLeafItem(model_, owner, name, id, itemType, isChecked);
            TocItem.eventsEnabled = true;
            return li;
        }

        public static TOCLeafItem Create(TOCViewModel model_, TOCLeafItem parent, string name, string id, ContentItemType itemType, bool isChecked = false)
        {
            TocItem.eventsEnabled = false;
            var li = new TOCLeafItem(model_, parent, name, id, itemType, isChecked);
            TocItem.eventsEnabled = true;
            return li;
        }

        private bool _isChecked = false;
        /// <summary>
        /// Programmatic setter: it raises no TOC events, and it notifies IsCheckedUI only when
        /// SetProperty reports an actual change.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (SetProperty(ref _isChecked, value, () => IsChecked))
                {
                    NotifyPropertyChanged("IsCheckedUI");
                }
            }
        }
        /// <summary>
        /// Setter bound to the check box. It writes the field directly and always notifies, but
        /// returns before raising any events when the value did not change.
        /// </summary>
        public bool IsCheckedUI
        {
            get => IsChecked;
            set
            {
                var propChange = _isChecked != value;
                _isChecked = value;
                NotifyPropertyChanged("IsCheckedUI");
                if (!propChange) return;

                // For a log table, one event is raised on the owning layer. Then, with events off,
                // every file item that is a log table with the same name and descends from that
                // layer is set to match, keeping all copies of the group in step.
                if(ItemType == ContentItemType.AGSLOGTABLE)
                {
                    var agsGroup = this;
                    var locaLayerItem = agsGroup.OwnerTocItem;
                    var evtArgs = new TOCEventArgs()
                    {
                        EventType = TOCEvent.WELL_TABLE_CHECKED,
                        id = locaLayerItem.Id,
                        Checked = value,
                        AGSGroup = agsGroup.Name
                    };

                    TocItem.InvokeEvent(locaLayerItem, evtArgs);

                    TocItem.eventsEnabled = false;
                    var itemsToSetChecked = model.FileItems.Where(item =>
                        item.GetContentItemType() == ContentItemType.AGSLOGTABLE &&
                        item.Name == agsGroup.Name &&
                        model.DescendsFrom(locaLayerItem, item));
                    foreach (var i in itemsToSetChecked)
                    {
                        i.IsChecked = value;
                    }
                    TocItem.eventsEnabled = true;
                } 
                else if(ItemType == ContentItemType.AGSLOGCURVE)
                {
                    var agsCurve = this;
                    var agsGroup = agsCurve.ParentLeafItem;
                    var locaLayerItem = agsGroup.OwnerTocItem;
                    // Checking a curve whose table is still unchecked raises a table event
                    // carrying the curve name, so the table comes on with that curve. Unchecking a
                    // curve, or checking one under an already checked table, raises a curve event
                    // instead.
                    if (!agsGroup.IsChecked && value)
                    {
                        var evtArgs = new TOCEventArgs()
                        {
                            EventType = TOCEvent.WELL_TABLE_CHECKED,
                            id = locaLayerItem.Id,
                            Checked = value,
                            AGSGroup = agsGroup.Name,
                            AGSCurve = agsCurve.Name
                        };
                        TocItem.InvokeEvent(locaLayerItem, evtArgs);
                    }
                    else
                    {
                        var evtArgs = new TOCEventArgs()
                        {
                            EventType = TOCEvent.WELL_CURVE_CHECKED,
                            id = locaLayerItem.Id,
                            Checked = value,
                            AGSGroup = agsGroup.Name,
                            AGSCurve = agsCurve.Name
                        };
                        TocItem.InvokeEvent(locaLayerItem, evtArgs);
                    }
                } 
                else
                {
                    // For other types, the owner's child with the same Id receives the CHECKED
                    // event. That child, or the owner when no child matches, is then set to the
                    // same value with events off, so the assignment does not raise a second event.
                    var wellItem = OwnerTocItem;
                    var featureItemId = Id;
                    var featureItem = wellItem.Children.ToList().Find(item => item.Id == featureItemId);
                    var evtArgs = new TOCEventArgs()
                    {
                        EventType = TOCEvent.CHECKED,
                        id = featureItemId,
                        Checked = value
                    };

                    TocItem.InvokeEvent(featureItem, evtArgs);

                    //Provide a default in case the event is not handled
                    if (featureItem == null)
                        featureItem = wellItem;

                    if (featureItem != null)
                    {
                        TocItem.eventsEnabled = false;
                        featureItem.IsChecked = value;
                        TocItem.eventsEnabled = true;
                    }
                }

                // When this leaf belongs to a multi-selection, the value is copied to the other
                // selected leaves. For example, checking one of three selected leaves applies the
                // value to the other two. The model's suppress flag, when set, skips this step.
                if (!model._suppressMultiSelectPropagation && model.SelectedLeafItems.Count > 1 && model.SelectedLeafItems.Contains(this))
                {
                    model.ApplyCheckedStateToItems(
                        model.SelectedLeafItems.Where(i => i != this), value);
                }
                // The check-all state is refreshed after every real change, including after
                // propagation.
                model.UpdateCheckAllState();
            }
        }
    }
}
