/*
 * Code-behind that makes its own VdsCopyDockPaneViewModel the DataContext, enables itself from the
 * module's extension state and then follows license changes. Its Browse handler fills the view
 * model's source list and selects the local connection.
 */
using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio.Models;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for VdsCopyDockPaneView.xaml
    /// </summary>
    public partial class VdsCopyDockPaneView : UserControl
    {
        public VdsCopyDockPaneView()
        {
            InitializeComponent();
            // Reflects the state only at construction; later changes arrive through
            // LicenseStateEvent.
            this.IsEnabled = GroundModelModule.Current.State == ExtensionState.Enabled;
            VdsCopyDockPaneViewModel dataModel = new();

            DataContext = dataModel;
            GroundModelModule.Current.LicenseStateEvent += new GroundModelModule.LicenseStateChanged(OnLicenseStateChanged);
        }

        private void OnLicenseStateChanged(bool consumed)
        {
            this.IsEnabled = consumed;
        }

        /// <summary>
        /// Local VDS files, read through the local connection (an upload's sources); the output
        /// folder the upload set stays.
        /// </summary>
        private void BrowseVds_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new() { Filter = "VDS files (*.vds)|*.vds", Multiselect = true };
            if (dialog.ShowDialog() != true || DataContext is not VdsCopyDockPaneViewModel vm)
                return;
            // Replaces the earlier list instead of appending, so a second pick keeps only the
            // newly chosen files.
            vm.SourceVdsUrls = new ObservableCollection<string>(dialog.FileNames);
            // First throws InvalidOperationException when no connection has the Local provider.
            vm.SelectedSourceConnection = vm.Connections.First(conn => conn.Provider == CloudProvider.Local);
        }
    }
}
