/*
 * Code-behind for the message pane view; constructing it loads the layout defined in its XAML and
 * sets nothing else.
 */
using Cyvelio;
using ArcGIS.Desktop.Framework.Contracts;
using System.Windows.Controls;
using System.Windows;

namespace Cyvelio.UI {
    public partial class MessagePaneView : UserControl {

        public MessagePaneView() {
            InitializeComponent();
        }

        private void OnLicenseStateChanged(bool consumed) {
            
        }

        private void MessageTable_SelectedCellsChanged(object sender, System.Windows.Controls.SelectedCellsChangedEventArgs e) {
        }
    }
}
