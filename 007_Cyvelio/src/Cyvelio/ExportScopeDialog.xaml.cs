using System.Windows;

namespace Cyvelio
{
    /// <summary>Which trace headers an export writes.</summary>
    public enum ExportScope
    {
        /// <summary>The traces shown in the trace table.</summary>
        CurrentWindow,
        /// <summary>Every trace in the file.</summary>
        WholeFile
    }

    /// <summary>
    /// Asks whether the trace header export writes the traces in the table or the whole file.
    /// </summary>
    public partial class ExportScopeDialog : Window
    {
        public ExportScopeDialog(long visibleCount, long totalCount)
        {
            InitializeComponent();
            CurrentWindowButton.Content = $"The {visibleCount:N0} traces in the table";
            WholeFileButton.Content = $"All {totalCount:N0} traces in the file";
        }

        public ExportScope SelectedScope =>
            WholeFileButton.IsChecked == true ? ExportScope.WholeFile : ExportScope.CurrentWindow;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
