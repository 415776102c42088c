/*
 * Code-behind for an input control that passes UI events to a LogViewerPaneViewModel taken from
 * its DataContext. A selection change asks the view model to refresh from the selected input item,
 * a header checkbox sets the import flag on the importable items, and a text box scrolls to its
 * latest text.
 */
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Controls;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for AGSScannerInput.xaml
    /// </summary>
    public partial class AGSScannerInput : UserControl
    {
        public AGSScannerInput()
        {
            InitializeComponent();
        }

        private void OnInputItemSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as LogViewerPaneViewModel)?.UpdateFromSelectedInputItem();
        }

        private void HeaderIncludeCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cb) return;
            if (DataContext is not LogViewerPaneViewModel vm) return;

            // A null (indeterminate) checkbox state counts as unchecked.
            bool isChecked = cb.IsChecked == true;

            // Items that are not importable keep their current flag, so the header box only
            // changes rows that can be imported.
            foreach (PathItem item in vm.AGSInputItems)
            {
                if (item.IsImportable)
                    item.IsCheckedForImport = isChecked;
            }
        }

        private void ErrorMessageEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // Keeps the newest text in view as text is added.
                tb.ScrollToEnd();
            }
        }
    }
}
