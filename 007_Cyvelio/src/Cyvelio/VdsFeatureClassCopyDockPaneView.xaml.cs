/*
 * Code-behind for the feature class copy pane: it creates the view model as DataContext, enables
 * the control only while the module's extension is enabled or its license is consumed, and passes
 * a file geodatabase chosen in the browse dialog to the view model as SelectedDatabaseItem.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio.Services;
using Cyvelio.UI;
using System.Windows;
using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for VdsFeatureClassCopyDockPaneView.xaml
    /// </summary>
    public partial class VdsFeatureClassCopyDockPaneView : UserControl
    {
        public VdsFeatureClassCopyDockPaneView()
        {
            InitializeComponent();
            // Starts with the extension state; afterwards LicenseStateEvent alone switches the
            // control on or off.
            this.IsEnabled = GroundModelModule.Current.State == ExtensionState.Enabled;
            var viewModel = new VdsFeatureClassCopyDockPaneViewModel();

            this.DataContext = viewModel;
            GroundModelModule.Current.LicenseStateEvent += OnLicenseStateChanged;
        }

        private void OnLicenseStateChanged(bool consumed)
        {
            this.IsEnabled = consumed;
        }

        /// <summary>
        /// The target is a file geodatabase picked in the host's browse dialog.
        /// </summary>
        private void BrowseDatabaseClicked(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenItemDialog
            {
                Title = "Pick target file geodatabase (.gdb)",
                MultiSelect = false,
                BrowseFilter = new BrowseProjectFilter("esri_browseDialogFilters_geodatabases_file")
            };
            // A cancelled dialog or an empty selection gives null and leaves the current database
            // unchanged; with MultiSelect off only the first item is used.
            var item = dialog.ShowDialog() == true ? dialog.Items?.FirstOrDefault() : null;
            // The view model is replaced with a new DatabaseItem carrying the picked item's path
            // and name.
            if (item != null)
                ((VdsFeatureClassCopyDockPaneViewModel)DataContext).SelectedDatabaseItem = new DatabaseItem { Path = item.Path, Name = item.Name };
        }
    }
}
