using ArcGIS.Desktop.Mapping;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Catalog.ProSearchProvider;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Internal.Mapping;
using Cyvelio;
using Cyvelio.GroundModel.Core;
using Cyvelio.GroundModel.Core.Drilling;
using Cyvelio.GroundModel.Core.Surface;
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for TOCView.xaml
    /// </summary>
    public partial class TOCView : UserControl
    {
        private DispatcherTimer _flashTimer;
        private TocItem _flashingItem;
        private DispatcherTimer _leafFlashTimer;
        private TOCLeafItem _flashingLeafItem;
        private DispatcherTimer _detailFlashTimer;
        private TOCLeafItem _flashingDetailItem;

        public TOCView()
        {
            InitializeComponent();
            IsEnabled = GroundModelModule.Current.State == ArcGIS.Desktop.Framework.Contracts.ExtensionState.Enabled;

            // Wire up the scroll callback once the ViewModel is bound in.
            DataContextChanged += (s, e) =>
            {
                if (e.NewValue is TOCViewModel vm)
                {
                    vm.RequestScrollTreeItemIntoView = ScrollTreeItemIntoView;
                    vm.RequestScrollLeafItemIntoView = ScrollLeafItemIntoView;
                    vm.RequestFlashItem = FlashItem;
                    vm.RequestFlashLeafItem = FlashLeafItem;
                    vm.RequestFlashLeafDetailItem = FlashLeafDetailItem;
                }
            };
        }

        /// <summary>
        /// Selects the given tree item and scrolls it into view.
        /// </summary>
        private void ScrollTreeItemIntoView(TocItem item)
        {
            // Run at Background priority so any collection-change handlers from the
            // driving operation have fully finished before we attempt to resolve the
            // ListView container and call ScrollIntoView.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Assign SelectedItem directly to the live tree item — avoids clearing
                // SelectedLeafItemsView when the item is already selected.
                TocListView.SelectedItem = item;
                TocListView.ScrollIntoView(item);
            }));
        }

        /// <summary>
        /// Selects and scrolls the given leaf item (curve or named log table) into view
        /// within the active leaf container.
        /// </summary>
        private void ScrollLeafItemIntoView(TOCLeafItem item)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Find the actual instance currently rendered in the leaf container.
                // If the content was replaced, the item passed in may be a stale
                // reference — resolve by Id + Name match.
                var live = LeafItemsView.Items.OfType<TOCLeafItem>()
                    .FirstOrDefault(i => i.Id == item.Id && i.Name == item.Name)
                          ?? item;

                // Assign SelectedItem directly to the live instance — avoids clearing the
                // existing multi-selection in SelectedLeafItemsView.
                LeafItemsView.SelectedItem = live;
                LeafItemsView.ScrollIntoView(live);
            }));
        }

        /// <summary>
        /// Triggers a short background-colour flash on the given tree item by
        /// temporarily toggling IsFocused with item events suppressed.
        /// Flash pattern: P(1 s) - G(1 s) - P(1 s) - restore.
        /// </summary>
        private void FlashItem(TocItem item)
        {
            // Cancel any flash that is already in progress.
            StopFlash();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Record the target before the first toggle so a StopFlash arriving before the
                // timer starts can still reset IsFocused on this item.
                _flashingItem = item;
                // Captured per call, so a later flash gets its own counter; ticks 1, 2 and 3 give
                // off, on, off, and the timer ends after the third.
                int tickCount = 0;

                // Step 1: activate the flash immediately.
                SetFocusedSilent(item, true);

                _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _flashTimer.Tick += (s, e) =>
                {
                    // A StopFlash between ticks nulls the field; a tick already queued must then
                    // do nothing instead of toggling a cancelled item.
                    if (_flashTimer == null) return;

                    tickCount++;

                    // Odd ticks restore from flash; even ticks (after odd) restore focus.
                    SetFocusedSilent(item, tickCount % 2 == 0);

                    // After 3 colour states (1 s each) we are done.
                    if (tickCount >= 3)
                    {
                        // Tick 3 is odd, so IsFocused is already false here; stopping just ends
                        // the pattern without another restore.
                        _flashTimer.Stop();
                        _flashTimer = null;
                        _flashingItem = null;
                    }
                };

                _flashTimer.Start();
            }));
        }

        /// <summary>Stops any tree-item flash and restores normal colours.</summary>
        private void StopFlash()
        {
            // Only the timer is stopped; a BeginInvoke queued by an earlier FlashItem can still
            // run after this and start its own timer.
            _flashTimer?.Stop();
            _flashTimer = null;

            // Clearing IsFocused here keeps an item from staying highlighted when a new flash
            // cancels the old one mid-pattern.
            if (_flashingItem != null)
            {
                SetFocusedSilent(_flashingItem, false);
                _flashingItem = null;
            }
        }

        /// <summary>
        /// Flashes the background of the given leaf item red-blue-red via temporary
        /// IsFocused toggling, without changing selection or scroll position.
        /// Flash pattern: R(1 s) - B(1 s) - R(1 s) - restore.
        /// </summary>
        private void FlashLeafItem(TOCLeafItem item)
        {
            StopLeafFlash();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Resolve to the live instance in the leaf container
                var live = LeafItemsView.Items.OfType<TOCLeafItem>()
                    .FirstOrDefault(i => i.Name == item.Name)
                          ?? item;

                // The resolved instance, not the argument, is stored so StopLeafFlash resets the
                // object the container is actually showing.
                _flashingLeafItem = live;
                int tickCount = 0;

                // Step 1: activate flash (red) immediately — do NOT change selection or scroll.
                live.IsFocused = true;

                _leafFlashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _leafFlashTimer.Tick += (s, e) =>
                {
                    // Same cancellation guard as the tree flash: a tick queued before
                    // StopLeafFlash must not touch the item.
                    if (_leafFlashTimer == null) return;

                    tickCount++;

                    // Odd ticks restore from flash; even ticks (after odd) restore focus.
                    live.IsFocused = tickCount % 2 == 0;

                    if (tickCount >= 3)
                    {
                        _leafFlashTimer.Stop();
                        _leafFlashTimer = null;
                        _flashingLeafItem = null;
                    }
                };

                _leafFlashTimer.Start();
            }));
        }

        /// <summary>Stops any leaf-item flash and restores normal colours.</summary>
        private void StopLeafFlash()
        {
            _leafFlashTimer?.Stop();
            _leafFlashTimer = null;

            if (_flashingLeafItem != null)
            {
                // IsFocused is set directly on leaf items, with no event suppression as for
                // TocItem.
                _flashingLeafItem.IsFocused = false;
                _flashingLeafItem = null;
            }
        }

        /// <summary>
        /// Selects the detail item matching <paramref name="curveName"/> in
        /// LeafItemDetailsView, then flashes its background red-blue-red.
        /// </summary>
        private void FlashLeafDetailItem(string curveName)
        {
            StopDetailFlash();

            // Background priority lets the detail list fill in first; at normal priority the curve
            // may not be in Items yet.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Resolve against the live detail-view items so we flash the rendered instance.
                var live = LeafItemDetailsView.Items
                    .OfType<TOCLeafItem>()
                    .FirstOrDefault(i => i.Name == curveName);

                // With no matching curve nothing is selected or flashed, and _flashingDetailItem
                // stays null from StopDetailFlash.
                if (live == null) return;

                _flashingDetailItem = live;
                int tickCount = 0;

                // Step 1: flash (red) while selecting the item.
                live.IsFocused = true;
                // Unlike the leaf flash, this one also selects the item, so any selection handlers
                // on the detail view will run.
                LeafItemDetailsView.SelectedItem = live;

                _detailFlashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _detailFlashTimer.Tick += (s, e) =>
                {
                    // Guards ticks already queued when StopDetailFlash nulls the timer.
                    if (_detailFlashTimer == null) return;

                    tickCount++;

                    // Odd ticks restore from flash; even ticks (after odd) restore focus.
                    live.IsFocused = tickCount % 2 == 0;

                    if (tickCount >= 3)
                    {
                        _detailFlashTimer.Stop();
                        _detailFlashTimer = null;
                        _flashingDetailItem = null;
                    }
                };

                _detailFlashTimer.Start();
            }));
        }

        /// <summary>Stops any detail-item flash and restores normal colours.</summary>
        private void StopDetailFlash()
        {
            _detailFlashTimer?.Stop();
            _detailFlashTimer = null;

            if (_flashingDetailItem != null)
            {
                _flashingDetailItem.IsFocused = false;
                _flashingDetailItem = null;
            }
        }

        /// <summary>
        /// Sets IsFocused on a tree item with TocItem events suppressed.
        /// </summary>
        private static void SetFocusedSilent(TocItem item, bool value)
        {
            // The static flag mutes events for every TocItem, not only this one, for the span of
            // the assignment.
            TocItem.eventsEnabled = false;
            item.IsFocused = value;
            // The flag is reset without try/finally, so an exception from the IsFocused setter
            // would leave events disabled.
            TocItem.eventsEnabled = true;
        }

        TOCViewModel GetTOCViewModel()
        {
            // Null until a TOCViewModel is bound; most handlers below call members on the result
            // without checking.
            return this.DataContext as TOCViewModel;
        }

        private void Button_Click_Clear(object sender, RoutedEventArgs e)
        {
            GetTOCViewModel().Clear();
        }

        private void Button_Click_FindSelection(object sender, RoutedEventArgs e)
        {
            GetTOCViewModel().FindSelection();
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Marking the event handled stops it bubbling to context-menu handlers on enclosing
            // elements.
            e.Handled = true;

            if (sender is not ContextMenu menu)
                return;

            var vm = GetTOCViewModel();
            if (vm == null)
                return;

            // Enable/Disable All is greyed out while only ArcGIS-selected items are shown, so it
            // cannot act on rows the filter hides.
            bool enabled = !vm.ShowOnlyArcGISSelectedTreeItems;

            foreach (var mi in menu.Items.OfType<MenuItem>())
            {
                // Only items whose Tag is "EnableDisableAll" are touched; other entries keep their
                // XAML state.
                if (mi.Tag as string != "EnableDisableAll")
                    continue;

                mi.IsEnabled = enabled;
                mi.ToolTip = enabled ? null : "Disabled while the Selection Only filter is active.";
            }
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }

        private void CurveContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            if (sender is not ContextMenu menu)
                return;

            // Identify the LeafModel (curve) that right-click targeted.
            // Resolve via PlacementTarget.DataContext.
            var leaf = (menu.PlacementTarget as FrameworkElement)?.DataContext as TOCLeafItem;
            if (leaf == null)
                return;

            foreach (var mi in menu.Items.OfType<MenuItem>())
            {
                switch (mi.Tag as string)
                {
                    case "CurveSettings":
                        mi.IsEnabled = leaf.MenuSettingsEnabled;
                        mi.ToolTip = mi.IsEnabled ? null : "Settings applies to 2D/3D display and is unavailable in a Log Viewer window.";
                        // Without this WPF hides tooltips on disabled items, and the reason for
                        // disabling would never show.
                        ToolTipService.SetShowOnDisabled(mi, true);
                        break;
                    default:
                        break;
                }
            }
        }

        private string GetContextId(object sender, RoutedEventArgs e)
        {
            // A click on a nested submenu item has a MenuItem as logical parent, so an extra
            // container level must be climbed to reach the ContextMenu.
            var parent = LogicalTreeHelper.GetParent(e.OriginalSource as UIElement);
            ContextMenu itemsControl = null;
            if (parent != null)
            {
                if (parent is MenuItem item)
                {
                    // The casts assume the source is a MenuItem inside a ContextMenu; otherwise
                    // itemsControl is null and reading DataContext throws.
                    itemsControl = (ContextMenu)ItemsControl.ItemsControlFromItemContainer(
                        ItemsControl.ItemsControlFromItemContainer(e.OriginalSource as MenuItem));
                }
                else
                {
                    itemsControl = (ContextMenu)ItemsControl.ItemsControlFromItemContainer(
                        e.OriginalSource as MenuItem);
                }
            }
            else
            {
                itemsControl = (ContextMenu)ItemsControl.ItemsControlFromItemContainer(
                    e.OriginalSource as MenuItem);
            }

            TocItem tocItem = itemsControl.DataContext as TocItem;

            // An empty string signals "no tree item"; callers compare against string.Empty and
            // return.
            if (tocItem == null)
                return string.Empty;

            return tocItem.Id;
        }

        private void MenuItem_Click_Delete(object sender, RoutedEventArgs e)
        {
            var id = GetContextId(sender, e);
            if (id == string.Empty)            
                return;

            GetTOCViewModel().DeleteSelectedItem(id);
        }

       private void MenuItem_Click_ZoomTo(object sender, RoutedEventArgs e)
        {
            var id = GetContextId(sender, e);
            if (id == string.Empty)            
                return;

            GetTOCViewModel().ZoomTo(id);
        }

        private void LeafItem_Click_ZoomTo(object sender, RoutedEventArgs e)
        {
             if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is TOCLeafItem model)
                {
                    GetTOCViewModel().ZoomTo(model.Id);
                }
            }
        }

        private void LeafView_SelectedItemChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = GetTOCViewModel();
            // Update the full multi-selection so toolbar buttons (Hide/Show Details) can
            // operate on the complete set regardless of which item has focus.
            vm.SelectedLeafItems = LeafItemsView.SelectedItems.OfType<TOCLeafItem>().ToList();

            // SelectedItem is the first selected item, not the clicked one, so in a
            // multi-selection the ViewModel gets that first item.
            if (LeafItemsView.SelectedItem is not TOCLeafItem item)
                return;

            // Delegates mode-dispatch (name-based vs. pick-and-zoom) to the ViewModel.
            vm.SelectedLeafItemChanged(item);
        }

        private void MenuItem_Click_Settings(object sender, RoutedEventArgs e)
        {
            // For a named log table (AGSLOGTABLE), open the settings scoped to that
            // specific table rather than the OwnerTocItem whole-file view.
            if (sender is FrameworkElement fe2 &&
                fe2.DataContext is TOCLeafItem leafMenuSel &&
                leafMenuSel.ItemType == ContentItemType.AGSLOGTABLE)
            {
                var ownerId = leafMenuSel.OwnerTocItem?.Id;
                var tableName = leafMenuSel.Name;
                // A log table with no owner tree item opens nothing, and the return also skips the
                // generic OpenSettings path.
                if (ownerId != null)
                    GetTOCViewModel().OpenDetailSettings(ownerId, tableName, null);
                return;
            }

            if (sender is FrameworkElement fe)
            {
                // IdItem covers both tree and leaf contexts, so one handler serves either menu.
                if (fe.DataContext is IdItem model)
                {
                    GetTOCViewModel().OpenSettings(model.Id);
                }
            }
        }

        private void MenuItem_Click_UseSpatialReference(object sender, RoutedEventArgs e)
        {
           if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is TocItem model)
                {
                    GetTOCViewModel().UseSpatialReference(model.Id);
                }
            }
        }

        private void MenuItem_Click_EnableAllItems(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is TocItem model)
                {
                    GetTOCViewModel().EnableAllItems(model.Id);
                }
            }
        }

        private void MenuItem_Click_DisableAllItems(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is TocItem model)
                {
                    GetTOCViewModel().DisableAllItems(model.Id);
                }
            }
        }

        private void MenuItem_Click_ViewIn2D(object sender, RoutedEventArgs e)
        {
            var id = GetContextId(sender, e);
            if (id == string.Empty)
                return;

            GetTOCViewModel().ViewIn2D(id);
        }

        private void MenuItem_Click_DisplayInNewCrossSection(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is TOCLeafItem model)
                {
                    GetTOCViewModel().ViewIn2D(model.Id);
                }
            }
        }

        private void MenuItem_Click_SetCrossSection(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is TOCLeafItem model)
                {
                    GetTOCViewModel().Set2DViewGeometry(model.Id);
                }
            }
        }

        private void MenuItem_Click_ViewSlices(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is TOCLeafItem model)
                {
                    GetTOCViewModel().ViewSlices(model.Id);
                }
            }
        }

        private void MenuItem_Click_ShowItemDetails(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is TOCLeafItem model)
                {
                    GetTOCViewModel().ShowItemDetails(model.Id);
                }
            }
        }

        private void MenuItem_Click_ViewColorLegend(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is TOCLeafItem model)
                {
                    GetTOCViewModel().ShowColorLegend(model.Id);
                }
            }
            // Both checks run; if the DataContext is both a TOCLeafItem and a TocItem,
            // ShowColorLegend is called twice.
            if (sender is FrameworkElement fe2)
            {
                if (fe2.DataContext is TocItem model)
                {
                    GetTOCViewModel().ShowColorLegend(model.Id);
                }
            }
        }

        private void MenuItem_Click_ShowObjectAxis(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is TOCLeafItem model)
                {
                    // A log curve's axis is keyed by owner item, group name and curve name, so
                    // this path uses the parent leaf instead of model.Id.
                    if (model.ItemType == ContentItemType.AGSLOGCURVE)
                    {
                        // Detail sub-list item: pass the group key alongside the TOC item so
                        // only the specific Name|Curve axis is re-shown.
                        var groupName = model.ParentLeafItem?.Name;
                        var curveName = model.Name;
                        var tocItemId = model.ParentLeafItem?.OwnerTocItem?.Id;
                        // With no parent group or owner the click does nothing; curveName is
                        // passed as is.
                        if (tocItemId != null && groupName != null)
                            GetTOCViewModel().ShowLogCurveAxis(tocItemId, groupName, curveName);
                    }
                    else
                    {
                        GetTOCViewModel().ShowObjectAxis(model.Id);
                    }
                }
            }
            // Also runs after the leaf branch; it only acts when the DataContext is a TocItem.
            if (sender is FrameworkElement fe2)
            {
                if (fe2.DataContext is TocItem model)
                {
                    GetTOCViewModel().ShowObjectAxis(model.Id);
                }
            }
        }

        private void MenuItem_Click_HideObjectAxis(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is TOCLeafItem model)
                {
                    // Same keying as ShowObjectAxis so hide and show address the same Name|Curve
                    // axis.
                    if (model.ItemType == ContentItemType.AGSLOGCURVE)
                    {
                        var groupName = model.ParentLeafItem?.Name;
                        var curveName = model.Name;
                        var tocItemId = model.ParentLeafItem?.OwnerTocItem?.Id;
                        if (tocItemId != null && groupName != null)
                            GetTOCViewModel().HideLogCurveAxis(tocItemId, groupName, curveName);
                    }
                    else
                    {
                        GetTOCViewModel().HideObjectAxis(model.Id);
                    }
                }
            }
            // Also runs after the leaf branch; it only acts when the DataContext is a TocItem.
            if (sender is FrameworkElement fe2)
            {
                if (fe2.DataContext is TocItem model)
                {
                    GetTOCViewModel().HideObjectAxis(model.Id);
                }
            }
        }

        private void MenuItem_Click_DetailSettings(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is TOCLeafItem curveModel)
                {
                    var groupName = curveModel.ParentLeafItem?.Name;
                    var curveName = curveModel.Name;
                    var tocItemId = curveModel.ParentLeafItem?.OwnerTocItem?.Id;
                    // Needs both the group and its owning tree item; either missing makes the
                    // click do nothing.
                    if (tocItemId != null && groupName != null)
                        GetTOCViewModel().OpenDetailSettings(tocItemId, groupName, curveName);
                }
            }
        }

        private void MenuItem_Click_ViewLogs(object sender, RoutedEventArgs e)
        {
            var id = GetContextId(sender, e);
            if (id == string.Empty)
                return;

            GetTOCViewModel().ViewLogs(id);
        }

        private void MenuItem_Click_InterpretHorizon(object sender, RoutedEventArgs e)
        {
            var id = GetContextId(sender, e);
            if (id == string.Empty)
                return;

            GetTOCViewModel().InterpretHorizon(id);
        }

        // SelectionChanged for tocListView — drives the title bar and curve/object sub-list.
        private void TocListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListView listView)
            {
                if (listView.SelectedItem is TocItem selectedItem)
                {
                    // The null-conditional lets a selection change before the ViewModel is bound
                    // pass without error.
                    GetTOCViewModel()?.TreeListViewItemSelected(selectedItem);
                }
            }
        }

        private void SearchResultsView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts only when the double-click leaves a SearchItem selected; a double-click on
            // empty space navigates to the still-selected item.
            if (sender is ListView lv && lv.SelectedItem is SearchItem item)
                GetTOCViewModel().NavigateToSearchItem(item);
        }
    }
}
