/*
 * Code-behind for a user control that ties whether its whole interface is enabled to the ground
 * model module and switches which input and output panels are shown. The constructor loads the
 * XAML, reads the module's current extension state, binds a new view model and then follows later
 * license changes through an event. The combo box handler shows at most one source and destination
 * grid pair for each category index.
 */
using ArcGIS.Desktop.Framework.Contracts;
using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for DepthConvertData.xaml
    /// </summary>
    public partial class DepthConvertDataView : UserControl
    {
        public DepthConvertDataView()
        {
            InitializeComponent();
            this.IsEnabled = GroundModelModule.Current.State == ExtensionState.Enabled;
            this.DataContext = new DepthConvertDataViewModel();
            IsEnabled = GroundModelModule.Current.State == ExtensionState.Enabled;
            // From here on, the event's argument sets the enabled state, not the extension state
            // read above.
            GroundModelModule.Current.LicenseStateEvent += OnLicenseStateChanged;
        }

        private void OnLicenseStateChanged(bool consumed)
        {
            // Disabling this control also disables every child element, so no input works until a
            // later event passes true.
            IsEnabled = consumed;
        }

        /// <summary>
        /// Indexes follow the order of DataCategory: 0 VDS, 1 feature class, 2 seismic feature
        /// class, 3 raster. Reordering the categories means changing these indexes. With no
        /// selection (-1), every source and destination grid collapses.
        /// </summary>
        private void DataCategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            VdsSourceGrid.Visibility = DataCategoryComboBox.SelectedIndex == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            VdsDestinationGrid.Visibility = DataCategoryComboBox.SelectedIndex == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            FeatureClassSourceGrid.Visibility = DataCategoryComboBox.SelectedIndex == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            FeatureClassDestinationGrid.Visibility = DataCategoryComboBox.SelectedIndex == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // For example, SelectedIndex 2 shows only these two grids, and the three other pairs
            // collapse and take no layout space.
            SeismicFeatureClassSourceGrid.Visibility = DataCategoryComboBox.SelectedIndex == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            SeismicFeatureClassDestinationGrid.Visibility = DataCategoryComboBox.SelectedIndex == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            RasterSourceGrid.Visibility = DataCategoryComboBox.SelectedIndex == 3 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            RasterDestinationGrid.Visibility = DataCategoryComboBox.SelectedIndex == 3 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }
}
