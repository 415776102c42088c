/*
 * Code-behind for the ZGY import dockpane view: it creates its own view model as DataContext and
 * links its enabled state to the module's extension and license state. A file dialog fills the
 * view model with the chosen volumes, a local connection and the first volume.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvelio.Models;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for ImportZGYDockpaneView.xaml
    /// </summary>
    public partial class ImportZGYDockpaneView : UserControl
    {
        public ImportZGYDockpaneView()
        {
            InitializeComponent();
            // The view starts enabled only if the extension is already enabled; later changes come
            // through the license event below.
            IsEnabled = GroundModelModule.Current.State == ArcGIS.Desktop.Framework.Contracts.ExtensionState.Enabled;
            ImportZGYDockpaneViewModel vm = new ImportZGYDockpaneViewModel();
            DataContext = vm;
            GroundModelModule.Current.LicenseStateEvent += OnLicenseStateChanged;
        }

        private void OnLicenseStateChanged(bool consumed)
        {
            IsEnabled = consumed;
        }

        /// <summary>
        /// Local volumes, read through the local connection; the first one is previewed.
        /// </summary>
        private void BrowseVolumes_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new() { Filter = "Seismic volumes (*.vds;*.zgy)|*.vds;*.zgy", Multiselect = true };
            // Returns if the dialog is cancelled, or if DataContext no longer holds this view
            // model.
            if (dialog.ShowDialog() != true || DataContext is not ImportZGYDockpaneViewModel vm)
                return;
            vm.InputVolumes = new ObservableCollection<string>(dialog.FileNames);
            // The picked files are local paths, so the source becomes a local connection.
            vm.SelectedSourceConnection = new LocalConnectionConfig();
            vm.SelectedInputVolume = dialog.FileNames.First();
        }
    }
}
