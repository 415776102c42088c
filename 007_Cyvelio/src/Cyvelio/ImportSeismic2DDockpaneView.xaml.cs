using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvelio.Models;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for ImportSeismic2DDockpaneView.xaml
    /// </summary>
    public partial class ImportSeismic2DDockpaneView : UserControl
    {
        public ImportSeismic2DDockpaneView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Local VDS lines, read through the local connection; the first one is previewed.
        /// </summary>
        private void BrowseVds_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new() { Filter = "VDS files (*.vds)|*.vds", Multiselect = true };
            if (dialog.ShowDialog() != true || DataContext is not ImportSeismic2DDockpaneViewModel vm)
                return;
            vm.VdsInputs = new ObservableCollection<string>(dialog.FileNames);
            vm.SelectedSourceConnection = new LocalConnectionConfig();
            vm.SelectedVdsInput = dialog.FileNames.First();
        }
    }
}
