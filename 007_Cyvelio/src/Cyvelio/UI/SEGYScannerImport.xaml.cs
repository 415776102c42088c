/*
 * Code-behind whose browse button lets the user pick SEG-Y files and passes them to the
 * SEGYScannerViewModel in DataContext.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Cyvelio.UI
{
    /// <summary>
    /// Interaction logic for SEGYScannerImport.xaml
    /// </summary>
    public partial class SEGYScannerImport : UserControl
    {
        public SEGYScannerImport()
        {
            InitializeComponent();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            string[] filenames = SEGYScannerView.BrowseSEGY(true);
            if (filenames.Count() == 0)
                return;
            var scanner = DataContext as SEGYScannerViewModel;
            // Multiple paths are joined into one string with the platform path separator, ';' on
            // Windows.
            string allFilenames = string.Join(System.IO.Path.PathSeparator, filenames);
            scanner.SEGYFilenameImport = allFilenames;
        }
    }
}
