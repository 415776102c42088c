using Cyvelio.CloudBrowser.Actions;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for CloudBrowserDockPaneView.xaml. This part holds what the data providers
    /// share with the view: the kind of entries a listing asks for and the path delimiter.
    /// </summary>
    public partial class CloudBrowserDockPaneView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// FOLDER lists folders only; FILE lists folders and files.
        /// </summary>
        public enum OBJECT_TYPE { FOLDER, FILE }

        public const char DELIMITER = '/';

        /// <summary>
        /// The data context is the dock pane's view model, which the framework sets. The context
        /// menu holds the actions for the selected items.
        /// </summary>
        public CloudBrowserDockPaneView()
        {
            InitializeComponent();
            GenericActions.RegisterActions(ItemMenu);
            PresignedUrlActions.RegisterActions(ItemMenu);
            RegisterSeismicActions(ItemMenu);
        }

        /// <summary>
        /// The SEG-Y and VDS actions (CloudBrowserDockPaneView.SeismicActions.cs), with the panes they
        /// open.
        /// </summary>
        partial void RegisterSeismicActions(ContextMenu menu);

        private void ItemListMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is CloudBrowserDockPaneViewModel vm && ItemList.SelectedItem is StorageItem item)
                vm.Open(item);
        }

        /// <summary>
        /// With nothing selected no menu opens; otherwise every action gets the selected items' URLs
        /// and the connection.
        /// </summary>
        private void ItemListContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (DataContext is not CloudBrowserDockPaneViewModel vm || ItemList.SelectedItems.Count == 0)
            {
                e.Handled = true;
                return;
            }
            var args = vm.GetActionArgs(ItemList.SelectedItems.OfType<StorageItem>());
            foreach (var item in ItemMenu.Items.OfType<MenuItem>())
                item.CommandParameter = args;
        }
    }
}
