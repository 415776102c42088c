using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CoordinateSystemAddin.UI;
using Cyvelio.Models;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for SegyToNetCdfDockpaneView.xaml
    /// </summary>
    public partial class SegyToNetCdfDockpaneView : UserControl
    {
        public SegyToNetCdfDockpaneView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Local SEG-Y files, read through the local connection; the first one is selected.
        /// </summary>
        private void BrowseSegy_Click(object sender, RoutedEventArgs e)
        {
            string[] filenames = SEGYScannerView.BrowseSEGY(true);
            if (filenames.Length == 0 || DataContext is not SegyToNetCdfDockpaneViewModel vm)
                return;
            vm.InputFileNames = new ObservableCollection<string>(filenames);
            vm.SelectedInputConnection = new LocalConnectionConfig();
            vm.SelectedSegyData = filenames.First();
        }

        private void BrowseSpatialReference_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CoordSysDialog();
            dialog.ShowDialog();
            // A cancelled dialog keeps the current spatial reference.
            if (dialog.SpatialReference != null && DataContext is SegyToNetCdfDockpaneViewModel vm)
                vm.SelectedSpatialReferenceItem = new SpatialReferenceItem(dialog.SpatialReference.Name, dialog.SpatialReference.Wkid);
        }
    }
}
