/*
 * Shows an editable window over the dataset metadata held by the metadata service, with a sortable
 * dataset list on one side and an editor panel on the other. When the window loads, it deep-copies
 * every entry twice: one copy is a working map that edits go into, and the other is a snapshot
 * used to mark changed rows in italics. It also scans the open project's maps on the ArcGIS Pro
 * worker thread to find which layers use each dataset. Selecting one or several rows first saves
 * the editor's values into the working map, then rebuilds the editor from the new selection. OK
 * and Apply replace the service's whole contents with the working map and save it; Apply also
 * refreshes the snapshot.
 */
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Controls;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Autofac;
using Cyvelio.Metadata;
using Cyvelio.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Cyvelio
{
    public partial class MetadataViewerWindow : ProWindow
    {
        /// <summary>
        /// Builds the text for the list's Vertical Domain column. A feature class without Z returns
        /// "2D only" before any reflection runs. Any other type is checked by reflection for a
        /// public VerticalDomain property: if the property is absent, the text is empty; if
        /// present, its value is cast to UnitDimension and shown by its description.
        /// </summary>
        private static string GetDomainDisplay(DatasetMetadata md)
        {
            if (md is GenericFeatureClassMetadata gfc && !gfc.HasZ) return "2D only";
            if (!HasProperty(md, "VerticalDomain")) return string.Empty;
            var val = md.GetType().GetProperty("VerticalDomain")!.GetValue(md);
            return ((UnitDimension)val!).GetDescription();
        }

        /// <summary>
        /// Looks only for public instance properties on the runtime type, so the check matches
        /// subclasses that declare the property themselves.
        /// </summary>
        private static bool HasProperty(object? obj, string propertyName)
        {
            if (obj == null) return false;
            return obj.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public) != null;
        }


        /// <summary>
        /// This field initializer runs before the constructor body, so the service is resolved from
        /// the container before InitializeComponent.
        /// </summary>
        private readonly IMetadataService _metadataService = GroundModelModule.Container.Resolve<IMetadataService>();
        private readonly IEnumerable<IMetadataExtractor> _extractors;
        /// <summary>
        /// Working copies that edits are written into; they are persisted only by OK or Apply.
        /// </summary>
        private Dictionary<DatasetKey, DatasetMetadata> _metadataMap;
        /// <summary>
        /// Editor controls keyed by their label text. Save and the unit filter find the combos by
        /// the literal labels "Vertical Unit" and "Vertical Domain", and custom fields are found by
        /// their field names.
        /// </summary>
        private readonly Dictionary<string, Control> _fieldControls = new();
        /// <summary>
        /// Snapshot of the last persisted state. UpdateVisualState compares against it to decide
        /// which rows are dirty.
        /// </summary>
        private Dictionary<DatasetKey, DatasetMetadata> _originalMap;
        /// <summary>
        /// Set only while exactly one row is selected; null in multi-select, which sends
        /// SaveMetadata down the multi-row path.
        /// </summary>
        private DatasetKey _currentKey;
        // Multi-selection state: populated on every selection change so closing handlers
        // (OK, Apply) can save edits to multiple rows at once.
        private List<DatasetKey> _currentKeys = new();
        private readonly DatasetKey _selectedKeyInit;
        /// <summary>
        /// True when any selected dataset is used by a map layer; while true, the remove menu item
        /// is disabled and removal does nothing.
        /// </summary>
        private bool _selectedHasLayers;
        private Dictionary<DatasetKey, List<UsedByRow>> _usedByMap = new();
        /// <summary>
        /// Must name a MetadataRow property, because it is passed straight into a SortDescription.
        /// </summary>
        private string _sortProperty = "Name";
        private bool _sortAscending = true;
        private GridViewColumnHeader? _lastSortHeader;

        public MetadataViewerWindow(DatasetKey? selectedKey = null)
        {
            InitializeComponent();

            _extractors = GroundModelModule.Container.Resolve<IEnumerable<IMetadataExtractor>>();
            _selectedKeyInit = selectedKey;

            // Centres the window on its owner, then clamps it inside the virtual screen. Example:
            // owner Left 100 and Width 800 with ActualWidth 400 gives Left = 100 + 400 / 2 = 300,
            // which is then kept between the screen's left edge and its right edge minus 400.
            Loaded += (_, __) =>
            {
                if (Owner != null)
                {
                    Left = Owner.Left + (Owner.Width - ActualWidth) / 2;
                    Top = Owner.Top + (Owner.Height - ActualHeight) / 2;
                    Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(Left, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - ActualWidth));
                    Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(Top, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - ActualHeight));
                }
            };

            Loaded += async (_, __) =>
            {
                var defaultMap = _metadataService.GetAll();
                // Two separate deep copies are taken, so edits to the working map never change the
                // snapshot or the service's own objects.
                _metadataMap = defaultMap.ToDictionary(kvp => kvp.Key, kvp => DeepCopy(kvp.Value));
                _originalMap = defaultMap.ToDictionary(k => k.Key, v => DeepCopy(v.Value));

                _scanStatusText.Visibility = Visibility.Visible;
                // Progress<string> is created here on the UI thread, so its callback updates the
                // status text on the UI thread even though reports come from the worker thread.
                _usedByMap = await BuildUsedByMapAsync(new Progress<string>(msg => _scanStatusText.Text = $"Scanning: {msg}…"));
                _scanStatusText.Visibility = Visibility.Collapsed;

                var rows = new List<MetadataRow>();
                foreach (var key in _metadataMap.Keys)
                {
                    var md = _metadataMap[key];
                    // Splits the layer URI at the first '|'. For example, "ws|Roads" gives
                    // Workspace "ws" and Name "Roads"; a URI with no '|' becomes the Name and gets
                    // an empty Workspace.
                    var exclIdx = key.LayerUri.IndexOf('|');
                    rows.Add(new MetadataRow
                    {
                        Key = key,
                        Name = exclIdx >= 0 ? key.LayerUri[(exclIdx + 1)..] : key.LayerUri,
                        Workspace = exclIdx >= 0 ? key.LayerUri[..exclIdx] : string.Empty,
                        DatasetType = md.DatasetType,
                        Domain = GetDomainDisplay(md),
                    });
                }
                _datasetListBox.ItemsSource = rows;
                // A new ItemsSource gets a new default collection view, so the current sort has to
                // be applied again.
                ApplyCurrentSort();

                // Preselects the requested key if it is in the list, otherwise the first row in
                // source order. Setting SelectedItem raises SelectionChanged, which builds the
                // editor.
                var first = _selectedKeyInit != null
                    ? rows.FirstOrDefault(r => r.Key.Equals(_selectedKeyInit))
                    : rows.FirstOrDefault();
                if (first != null)
                {
                    _datasetListBox.SelectedItem = first;
                    _datasetListBox.ScrollIntoView(first);
                }
            };
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Order matters: pending editor values go into the working map first, then the map is
            // persisted, then the snapshot is retaken so the selected rows stop showing as dirty.
            SaveMetadata();
            PersistMetadataMap();
            _originalMap = _metadataMap.ToDictionary(k => k.Key, v => DeepCopy(v.Value));
            foreach (var key in _currentKeys)
            {
                RefreshListViewRow(key);
                UpdateVisualState(key);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SaveMetadata();
            PersistMetadataMap();
            Close();
        }

        private void PersistMetadataMap()
        {
            // The service is cleared before the map is written back, so datasets removed through
            // the context menu also disappear from the service.
            _metadataService.Clear();
            foreach (var kvp in _metadataMap)
                _metadataService.Set(kvp.Key, kvp.Value);
            _metadataService.Save();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DatasetListBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only the Name column grows; the others keep their fixed widths. Constant
            // chrome of 40 covers scrollbar + ListView padding so the horizontal scrollbar
            // never appears.
            _nameColumn.Width = Math.Max(50, _datasetListBox.ActualWidth - 220 - 120 - 120 - 40);
        }

        private void DatasetListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var rows = _datasetListBox.SelectedItems.OfType<MetadataRow>().ToList();
            // An empty selection keeps the current editor and state as they are.
            if (rows.Count == 0) return;

            // Save in-flight edits to the previously-bound datasets before rebinding the editor.
            SaveMetadata();
            // This runs after SaveMetadata, because saving reads the old controls through
            // _fieldControls and the old keys.
            _metadataEditorPanel.Children.Clear();
            _fieldControls.Clear();

            if (rows.Count > 1)
            {
                // Clearing the single key makes SaveMetadata take the multi-row path the next time
                // it runs.
                _currentKey = null;
                _currentKeys = rows.Select(r => r.Key).ToList();
                _usedBySection.IsEnabled = false;
                _usedBySection.Opacity = 0.4;
                _usedByList.ItemsSource = null;
                _usedByNone.Visibility = Visibility.Collapsed;
                // Layer usage is not listed for several rows, but removal is still blocked if any
                // of them is used by a layer.
                _selectedHasLayers = AnyKeyHasLayers(_currentKeys);
                BuildMultiSelectEditor(rows);
                return;
            }

            var selected = rows[0];
            _currentKey = selected.Key;
            _currentKeys = new List<DatasetKey> { selected.Key };
            _usedBySection.IsEnabled = true;
            _usedBySection.Opacity = 1.0;
            ShowUsedBy(selected.Key);
            // A key with no entry in the working map still updates the used-by list but gets an
            // empty editor.
            if (!_metadataMap.TryGetValue(selected.Key, out var md))
                return;

            if (md is RasterMetadata raster)
            {
                AddLabeledComboBox<UnitDimension>("Vertical Domain", raster.VerticalDomain.GetDescription());
                AddLabeledComboBox<ZUnit>("Vertical Unit", raster.Unit.GetDescription());
                WireVerticalUnitFilter();
            }
            else if (md is SeismicMetadata seismic)
            {
                // Seismic values are shown read-only. The unit combo is always given a selection,
                // because a blank unit is not allowed.
                AddLabeledComboBox<UnitDimension>("Vertical Domain", seismic.VerticalDomain.GetDescription(), isReadonly: true);
                AddLabeledComboBox<ZUnit>("Vertical Unit", seismic.Unit.GetDescription(), isReadonly: true);
                WireVerticalUnitFilter(allowBlankUnit: false);
            }
            else if (md is GenericFeatureClassMetadata featureClass)
            {
                // A feature class without Z gets no vertical combos, only its custom fields.
                if (featureClass.HasZ)
                {
                    AddLabeledComboBox<UnitDimension>("Vertical Domain", featureClass.VerticalDomain.GetDescription());
                    AddLabeledComboBox<ZUnit>("Vertical Unit", featureClass.ZUnit.GetDescription());
                    WireVerticalUnitFilter();
                }
            }

            if (md.CustomFields != null)
            {
                // Custom field values are shown as strings; a null value shows as an empty text
                // box.
                foreach (var kvp in md.CustomFields)
                    AddLabeledTextBox(kvp.Key, kvp.Value?.ToString(), labelWidth: 120);
            }
        }

        private void BuildMultiSelectEditor(List<MetadataRow> rows)
        {
            // Pre-populate Vertical Domain and Vertical Unit when all selected rows share the
            // same value; otherwise leave the combo blank (AddLabeledComboBox treats null
            // `selected` as "no pre-selection"). Custom fields are not edited in multi-select.
            var mds = rows
                .Select(r => _metadataMap.TryGetValue(r.Key, out var md) ? md : null)
                .Where(HasEditableFields)
                .ToList();
            // When no selected row has editable vertical fields (for example, only seismic
            // datasets or 2D feature classes), the editor stays empty.
            if (mds.Count == 0) return;

            // Example: two rasters in one domain and a Z feature class in another give two
            // distinct domains, so the domain combo is left blank. If every row shares one value,
            // that value is preselected.
            var unanimousDomain = mds.Select(GetVerticalDomain).Where(d => d != null).Distinct().ToList();
            var domainValue = unanimousDomain.Count == 1 ? unanimousDomain[0]!.Value.GetDescription() : null;
            var unanimousUnit = mds.Select(GetVerticalUnit).Where(u => u != null).Distinct().ToList();
            var unitValue = unanimousUnit.Count == 1 ? unanimousUnit[0]!.Value.GetDescription() : null;

            AddLabeledComboBox<UnitDimension>("Vertical Domain", domainValue, allowBlank: domainValue == null);
            AddLabeledComboBox<ZUnit>("Vertical Unit", unitValue, allowBlank: unitValue == null);
            // When units differ, the rebuilt unit list may stay unselected, and SaveMultiMetadata
            // then leaves each row's unit untouched.
            WireVerticalUnitFilter(unitValue == null);
        }

        /// <summary>
        /// Only rasters and feature classes with Z count as editable in multi-select; seismic rows
        /// are shown but never edited there.
        /// </summary>
        private static bool HasEditableFields(DatasetMetadata md) => md switch
        {
            RasterMetadata => true,
            GenericFeatureClassMetadata gfc => gfc.HasZ,
            _ => false,
        };

        private static UnitDimension? GetVerticalDomain(DatasetMetadata md) => md switch
        {
            RasterMetadata r => r.VerticalDomain,
            SeismicMetadata s => s.VerticalDomain,
            GenericFeatureClassMetadata gfc when gfc.HasZ => gfc.VerticalDomain,
            _ => null,
        };

        private static ZUnit? GetVerticalUnit(DatasetMetadata md) => md switch
        {
            RasterMetadata r => r.Unit,
            SeismicMetadata s => s.Unit,
            GenericFeatureClassMetadata gfc when gfc.HasZ => gfc.ZUnit,
            _ => null,
        };

        /// <summary>
        /// Maps each listed unit to the domain that the unit-change handler forces onto the domain
        /// combo. Any other unit maps to None, which leaves the domain as it is.
        /// </summary>
        private static UnitDimension DomainForUnit(ZUnit unit) => unit switch
        {
            ZUnit.U_FT or ZUnit.U_Ac or ZUnit.U_N or ZUnit.U_Td => UnitDimension.Elevation,
            ZUnit.U_M or ZUnit.U_KM_m or ZUnit.U_Ft_i or ZUnit.U_Ft_us => UnitDimension.Depth,
            _ => UnitDimension.None,
        };

        private static Task<Dictionary<DatasetKey, List<UsedByRow>>> BuildUsedByMapAsync(IProgress<string>? progress = null)
        {
            // The map and layer calls run inside QueuedTask.Run, the ArcGIS Pro worker thread
            // those APIs require.
            return QueuedTask.Run(() =>
            {
                var result = new Dictionary<DatasetKey, List<UsedByRow>>();
                if (Project.Current == null) return result;

                foreach (var mapItem in Project.Current.GetItems<ArcGIS.Desktop.Mapping.MapProjectItem>())
                {
                    progress?.Report(mapItem.Name);
                    var map = mapItem.GetMap();
                    if (map == null) continue;
                    foreach (var layer in map.GetLayersAsFlattenedList())
                    {
                        // Group layers are skipped, so only leaf layers are keyed to datasets.
                        if (layer is ArcGIS.Desktop.Mapping.GroupLayer) continue;
                        var key = MetadataTocScanner.ComputeDatasetKey(layer);
                        // A dataset used by several layers, or in several maps, collects one row
                        // per layer under the same key.
                        if (!result.TryGetValue(key, out var list))
                            result[key] = list = new List<UsedByRow>();
                        list.Add(new UsedByRow { LayerName = layer.Name, MapName = map.Name });
                    }
                }
                return result;
            });
        }

        private void ShowUsedBy(DatasetKey key)
        {
            var layers = _usedByMap.TryGetValue(key, out var list) ? list : new List<UsedByRow>();
            // Also sets the removal guard for a single selection.
            _selectedHasLayers = layers.Count > 0;
            _usedByList.ItemsSource = layers;
            _usedByNone.Visibility = layers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private bool AnyKeyHasLayers(List<DatasetKey> keys)
        {
            foreach (var key in keys)
                if (_usedByMap.TryGetValue(key, out var list) && list.Count > 0)
                    return true;
            return false;
        }

        private void ListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Marking the event handled stops the menu from opening when nothing is selected.
            if (_datasetListBox.SelectedItems.Count == 0)
            {
                e.Handled = true;
                return;
            }
            // The first MenuItem in the context menu is treated as the remove item.
            var removeItem = _datasetListBox.ContextMenu.Items.OfType<MenuItem>().FirstOrDefault();
            if (removeItem != null) removeItem.IsEnabled = !_selectedHasLayers;
        }

        private void RemoveMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedHasLayers || _currentKeys.Count == 0) return;

            // Entries are removed only from the working map. The service changes only when OK or
            // Apply persists the map; Cancel discards the removal.
            foreach (var key in _currentKeys)
                _metadataMap.Remove(key);

            // Rows are copied into a new list, and ItemsSource is replaced rather than changed in
            // place, so the view rebuilds; the sort is then applied again.
            var rows = (_datasetListBox.ItemsSource as IEnumerable<MetadataRow>)?.ToList()
                       ?? new List<MetadataRow>();
            foreach (var key in _currentKeys)
                rows.RemoveAll(r => r.Key.Equals(key));

            // The selection state is cleared before ItemsSource changes, so a later save has no
            // old keys or controls to write from.
            _currentKey = null;
            _currentKeys = new List<DatasetKey>();
            _selectedHasLayers = false;
            _metadataEditorPanel.Children.Clear();
            _fieldControls.Clear();

            _datasetListBox.ItemsSource = rows;
            ApplyCurrentSort();
        }

        private void ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            // Only normal headers whose text appears in _headerToProperty trigger a sort; padding
            // headers and unmapped columns are ignored.
            if (e.OriginalSource is GridViewColumnHeader header &&
                header.Role == GridViewColumnHeaderRole.Normal &&
                header.Column?.Header is string headerText &&
                _headerToProperty.TryGetValue(headerText, out var property))
            {
                // Clicking the same column flips the direction, and a different column always
                // starts ascending. Example: clicking Type twice sorts by DatasetType ascending,
                // then descending.
                _sortAscending = _sortProperty == property ? !_sortAscending : true;
                _sortProperty = property;
                ApplyCurrentSort();
                UpdateSortIndicator(header, headerText);
            }
        }

        /// <summary>
        /// The values must match MetadataRow property names, because they become SortDescription
        /// property paths.
        /// </summary>
        private static readonly Dictionary<string, string> _headerToProperty = new()
        {
            { "Dataset", "Name" },
            { "Workspace", "Workspace" },
            { "Type", "DatasetType" },
            { "Vertical Domain", "Domain" },
        };

        private void ApplyCurrentSort()
        {
            if (_datasetListBox.ItemsSource == null) return;
            var view = CollectionViewSource.GetDefaultView(_datasetListBox.ItemsSource);
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(_sortProperty,
                _sortAscending ? ListSortDirection.Ascending : ListSortDirection.Descending));
        }

        private void UpdateSortIndicator(GridViewColumnHeader clicked, string originalText)
        {
            // Restores the previously clicked header's text from its column header, which removes
            // the old arrow.
            if (_lastSortHeader != null && _lastSortHeader != clicked)
                _lastSortHeader.Content = _lastSortHeader.Column?.Header ?? _lastSortHeader.Content;
            clicked.Content = originalText + (_sortAscending ? " ▼" : " ▲");
            _lastSortHeader = clicked;
        }

        private void SaveMetadata()
        {
            // The single-row path takes precedence. With no current key and at most one key in the
            // list, nothing is saved.
            if (_currentKey != null)
            {
                SaveSingleMetadata(_currentKey);
                return;
            }
            if (_currentKeys.Count > 1)
            {
                SaveMultiMetadata();
            }
        }

        private void SaveSingleMetadata(DatasetKey key)
        {
            if (!_metadataMap.TryGetValue(key, out var md))
                return;

            // The unit is read from the combo's selected item. WireVerticalUnitFilter fills the
            // combo with tagged items, so the Tag is read first; a plain string is parsed from its
            // description, and when neither yields a unit, U_FT is used.
            if (_fieldControls.TryGetValue("Vertical Unit", out var unitControl) && unitControl is ComboBox unitCombo)
            {
                var selectedUnitItem = unitCombo.SelectedItem as ComboBoxItem;
                var selectedUnit = (selectedUnitItem?.Tag is ZUnit tagged
                    ? tagged
                    : unitCombo.SelectedItem?.ToString()?.FromDescription<ZUnit>()) ?? ZUnit.U_FT;
                switch (md)
                {
                    case RasterMetadata raster: raster.Unit = selectedUnit; break;
                    case SeismicMetadata seismic: seismic.Unit = selectedUnit; break;
                    case GenericFeatureClassMetadata gfc: gfc.ZUnit = selectedUnit; break;
                }
            }

            // Only labels that already exist in the metadata's custom fields are written back, and
            // each must have a matching text box.
            if (md.CustomFields != null)
            {
                foreach (var label in md.CustomFields.Keys.ToList())
                {
                    if (_fieldControls.TryGetValue(label, out var control) && control is TextBox tb)
                        md.CustomFields[label] = tb.Text;
                }
            }

            // Recomputes the row's italic state now that the working map has changed.
            UpdateVisualState(key);
        }

        private void SaveMultiMetadata()
        {
            // Read the unit and domain from the current combo boxes, then apply the unit to
            // every selected row's metadata. Custom fields are skipped — multi-select only
            // edits the unanimous fields.
            ZUnit? newUnit = null;
            if (_fieldControls.TryGetValue("Vertical Unit", out var unitControl)
                && unitControl is ComboBox unitCombo
                && unitCombo.SelectedItem != null)
            {
                var selectedItem = unitCombo.SelectedItem as ComboBoxItem;
                newUnit = selectedItem?.Tag is ZUnit tagged
                    ? tagged
                    : unitCombo.SelectedItem.ToString()?.FromDescription<ZUnit>();
            }

            UnitDimension? newDomain = null;
            if (_fieldControls.TryGetValue("Vertical Domain", out var domainControl)
                && domainControl is ComboBox domainCombo
                && domainCombo.SelectedItem != null)
            {
                // The domain is parsed from the combo's description text.
                newDomain = domainCombo.SelectedItem.ToString()?.FromDescription<UnitDimension>();
            }

            foreach (var key in _currentKeys)
            {
                if (!_metadataMap.TryGetValue(key, out var md))
                    continue;

                // A blank unit combo gives null, which leaves every row's unit unchanged. Only
                // raster and feature class rows are written; seismic rows keep their unit.
                if (newUnit != null)
                {
                    switch (md)
                    {
                        case RasterMetadata raster: raster.Unit = newUnit.Value; break;
                        case GenericFeatureClassMetadata gfc: gfc.ZUnit = newUnit.Value; break;
                    }
                }

                UpdateVisualState(key);
            }
        }

        private void AddLabeledTextBox(string label, string value, bool isReadonly = false, double labelWidth = 120)
        {
            // Read-only disables the whole panel, so both the label and the text box appear
            // disabled.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 5), IsEnabled = !isReadonly };
            var labelBlock = new TextBlock { Text = label + ":", Width = labelWidth, VerticalAlignment = VerticalAlignment.Center };
            var tb = new TextBox { Text = value ?? "", Width = 300 };
            // Dirty state is recomputed from the working map, which holds only edits already saved
            // from the editor, not text that is still being typed.
            tb.TextChanged += (_, __) => { foreach (var k in _currentKeys) UpdateVisualState(k); };
            panel.Children.Add(labelBlock);
            panel.Children.Add(tb);
            _metadataEditorPanel.Children.Add(panel);
            _fieldControls[label] = tb;
        }

        private void AddLabeledComboBox<T>(string label, string selected, bool isReadonly = false, bool allowBlank = false)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 5) };
            var labelBlock = new TextBlock { Text = label + ":", Width = 120, VerticalAlignment = VerticalAlignment.Center };
            var combo = new ComboBox { Width = 300, IsEnabled = !isReadonly };
            // The combo items are enum descriptions, and the preselection is matched against them
            // as a plain string.
            var values = Enum.GetValues(typeof(T)).Cast<T>().ToList();
            foreach (var v in values)
                combo.Items.Add((v as Enum)!.GetDescription());
            // A null selection with allowBlank leaves the combo unselected; without allowBlank,
            // the first enum value is selected.
            if (selected != null)
                combo.SelectedItem = selected;
            else if (!allowBlank)
                combo.SelectedItem = (values.First() as Enum)!.GetDescription();
            combo.SelectionChanged += (_, __) => { foreach (var k in _currentKeys) UpdateVisualState(k); };
            panel.Children.Add(labelBlock);
            panel.Children.Add(combo);
            _metadataEditorPanel.Children.Add(panel);
            _fieldControls[label] = combo;
        }

        private void WireVerticalUnitFilter(bool allowBlankUnit = false)
        {
            // Both combos must already be registered, so this runs after the two
            // AddLabeledComboBox calls.
            if (!_fieldControls.TryGetValue("Vertical Domain", out var domainCtrl) ||
                !_fieldControls.TryGetValue("Vertical Unit", out var unitCtrl) ||
                domainCtrl is not ComboBox domain || unitCtrl is not ComboBox unit)
                return;

            // Guards against re-entry: clearing the unit items, or setting the domain from the
            // unit handler, raises the other combo's SelectionChanged.
            bool coupling = false;

            // Rebuilds the unit list for a domain as tagged ComboBoxItems and reselects the unit
            // whose text matches preserveText. With no match, it picks the first unit, or leaves
            // the combo blank when blanks are allowed.
            void Apply(string? domainDesc, string? preserveText)
            {
                unit.Items.Clear();

                // With no domain selected, the list offers the Elevation units followed by the
                // Depth units.
                IEnumerable<ZUnit> units = domainDesc == null
                    ? ZUnitExtensions.GetUnitsForDomain(UnitDimension.Elevation)
                        .Concat(ZUnitExtensions.GetUnitsForDomain(UnitDimension.Depth))
                    : ZUnitExtensions.GetUnitsForDomain(UnitDimensionExtensions.FromStringForFeatureClass(domainDesc));

                foreach (var u in units)
                    unit.Items.Add(new ComboBoxItem { Content = u.GetDescription(), Tag = u });

                var preserved = unit.Items.Cast<ComboBoxItem>()
                    .FirstOrDefault(i => i.Content?.ToString() == preserveText);
                if (preserved != null)
                    unit.SelectedItem = preserved;
                else if (!allowBlankUnit)
                    unit.SelectedItem = unit.Items.Cast<object>().FirstOrDefault();
            }

            domain.SelectionChanged += (_, __) =>
            {
                if (coupling) return;
                coupling = true;
                var preserved = (unit.SelectedItem as ComboBoxItem)?.Content?.ToString()
                                ?? unit.SelectedItem?.ToString();
                Apply(domain.SelectedItem as string, preserved);
                coupling = false;
            };

            // Picking a unit that implies a domain moves the domain combo to that domain and
            // narrows the unit list. Example: with Elevation selected, picking a unit that
            // DomainForUnit maps to Depth switches the domain to Depth, rebuilds the list with
            // Depth units and keeps the picked unit.
            unit.SelectionChanged += (_, __) =>
            {
                if (coupling) return;
                coupling = true;
                var selectedUnitItem = unit.SelectedItem as ComboBoxItem;
                // An untagged or missing selection falls back to the enum's default value before
                // its domain is looked up.
                var selectedUnit = selectedUnitItem?.Tag is ZUnit tagged ? tagged : default;
                var impliedDomain = DomainForUnit(selectedUnit);
                if (impliedDomain != UnitDimension.None)
                {
                    var impliedStr = impliedDomain.ToStringForFeatureClass();
                    if ((domain.SelectedItem as string) != impliedStr)
                        domain.SelectedItem = impliedStr;
                    var preserved = (unit.SelectedItem as ComboBoxItem)?.Content?.ToString()
                                    ?? unit.SelectedItem?.ToString();
                    Apply(impliedStr, preserved);
                }
                coupling = false;
            };

            // The initial call turns the plain string items from AddLabeledComboBox into tagged
            // items while keeping the current unit text.
            var currentUnitItem = unit.SelectedItem as ComboBoxItem;
            var currentUnitText = currentUnitItem != null
                ? currentUnitItem.Content?.ToString()
                : unit.SelectedItem?.ToString();
            Apply(domain.SelectedItem as string, currentUnitText);
        }

        private void AddLabeledCheckbox(string label, bool isChecked)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 5) };
            var labelBlock = new TextBlock { Text = label + ":", Width = 120, VerticalAlignment = VerticalAlignment.Center };
            var cb = new CheckBox { IsChecked = isChecked, VerticalAlignment = VerticalAlignment.Center };
            // Both the checked and unchecked states refresh the dirty styling for every selected
            // key.
            cb.Checked += (_, __) => { foreach (var k in _currentKeys) UpdateVisualState(k); };
            cb.Unchecked += (_, __) => { foreach (var k in _currentKeys) UpdateVisualState(k); };
            panel.Children.Add(labelBlock);
            panel.Children.Add(cb);
            _metadataEditorPanel.Children.Add(panel);
            _fieldControls[label] = cb;
        }

        private void RefreshListViewRow(DatasetKey key)
        {
            if (key == null)
                return;

            // MetadataRow raises no change notifications, so after Domain is updated the list is
            // refreshed to redraw the row.
            if (_datasetListBox.Items.OfType<MetadataRow>().FirstOrDefault(r => r.Key.Equals(key)) is not MetadataRow row)
                return;

            if (!_metadataMap.TryGetValue(key, out var md))
                return;

            row.Domain = GetDomainDisplay(md);
            _datasetListBox.Items.Refresh();
        }

        /// <summary>
        /// One row of the used-by list: a layer and the map that contains it.
        /// </summary>
        public class UsedByRow
        {
            public string LayerName { get; set; }
            public string MapName { get; set; }
        }

        /// <summary>
        /// A dataset list row. Name and Workspace come from splitting the layer URI, and the
        /// property names are used as sort paths.
        /// </summary>
        public class MetadataRow
        {
            public DatasetKey Key { get; set; }
            public string Name { get; set; }
            public string Workspace { get; set; }
            public string DatasetType { get; set; }
            public string Domain { get; set; }
        }

        private void UpdateVisualState(DatasetKey key)
        {
            if (key == null)
                return;

            // A key missing from the original snapshot counts as dirty. Comparison is by the
            // default JSON serialization of both sides at their runtime types, so only properties
            // that this serializer writes take part in the check.
            bool isDirty = !_originalMap.TryGetValue(key, out var original) ||
                !JsonSerializer.Serialize<object>(original).Equals(JsonSerializer.Serialize<object>(_metadataMap[key]));

            var row = _datasetListBox.Items.OfType<MetadataRow>().FirstOrDefault(r => r.Key.Equals(key));
            if (row == null)
                return;

            // Rows with no generated container, such as virtualized rows off screen, are skipped
            // and keep their current font style.
            if (_datasetListBox.ItemContainerGenerator.ContainerFromItem(row) is System.Windows.Controls.ListViewItem container)
                container.FontStyle = isDirty ? FontStyles.Italic : FontStyles.Normal;
        }

        // Serialize with the polymorphic type resolver so the copy keeps the
        // subclass-specific properties instead of being written as the base type.
        private DatasetMetadata DeepCopy(DatasetMetadata input)
        {
            // The options are built on each call. Deserializing into input.GetType() makes the
            // copy the same runtime type as the original.
            var options = new JsonSerializerOptions
            {
                TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
                {
                    Modifiers = { Cyvelio.Metadata.JsonMetadataExtensions.PolymorphicTypeResolver }
                }
            };
            var json = JsonSerializer.Serialize(input, options);
            return (DatasetMetadata)JsonSerializer.Deserialize(json, input.GetType(), options)!;
        }
    }
}
