/*
 * Code-behind for the cloud connection pane: it binds the view to the shared pane view model and
 * enables or disables itself from the module's extension state and later license events. The
 * second constructor also preselects a given connection, and right-clicks on the connection list
 * with nothing selected open no context menu.
 */
using Cyvelio.Models;
using System.Windows;
using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for CloudLoginDockPaneView.xaml
    /// </summary>
    public partial class CloudLoginDockPaneView : UserControl
    {
        public CloudLoginDockPaneView()
        {
            InitializeComponent();
            DataContext = CloudLoginDockPaneViewModel.Instance;

            this.IsEnabled = GroundModelModule.Current.State == ArcGIS.Desktop.Framework.Contracts.ExtensionState.Enabled;
            GroundModelModule.Current.LicenseStateEvent += OnLicenseStateChanged;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the DataContext is set before the
        /// matching entry is looked up by Id.
        /// </summary>
        public CloudLoginDockPaneView(ICloudConnectionConfig config) : this()
        {
            var vm = this.DataContext as CloudLoginDockPaneViewModel;
            vm?.SetSelectedConnection(config);
        }

        /// <summary>
        /// The flag raised by the module's license event becomes the whole enabled state of the
        /// pane.
        /// </summary>
        private void OnLicenseStateChanged(bool consumed)
        {
            this.IsEnabled = consumed;
        }

        /// <summary>
        /// Setting Handled cancels the menu, so its item commands are not offered without a
        /// selected connection to act on.
        /// </summary>
        private void ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Check if there's a selected item
            if (CloudConnectionList.SelectedItem == null)
            {
                // Prevent the context menu from opening
                e.Handled = true;
            }
        }
    }
}
