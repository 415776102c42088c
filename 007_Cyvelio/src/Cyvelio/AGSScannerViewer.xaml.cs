/*
 * Code-behind for a scanner viewer that reaches a LogViewerPaneViewModel through its DataContext
 * and passes clicks, checkbox changes and selection changes on to it. The load handler subscribes
 * to the view model's PropertyChanged once, and a flag stops Loaded from adding the same handler
 * again. A group click stores the current scanner group and then asks the view model to react to
 * it. A sign-rule change updates the read settings and then refreshes the group only when the
 * current table's group is "LOCA".
 */
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for AGSScannerViewer.xaml
    /// </summary>
    public partial class AGSScannerViewer : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public AGSScannerViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Records whether the view model subscription has already been made.
        /// </summary>
        private bool LoadHandlerSet = false;
        private void LoadHandler(object sender, RoutedEventArgs e)
        {
            if (!LoadHandlerSet)
            {
                // Set before subscribing. The DataContext must already be a LogViewerPaneViewModel
                // when Loaded fires.
                LoadHandlerSet = true;
                (this.DataContext as LogViewerPaneViewModel).PropertyChanged += Model_PropertyChanged;
            }
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case "CurrentTable":
                case "CurrentPage":
                    break;
            }
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void GroupNameItemMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The clicked item's content text is used as the group name.
            string group = (sender as ListViewItem).Content.ToString();
            LogViewerPaneViewModel vm = (this.DataContext as LogViewerPaneViewModel);
            // The new group is stored on the view model first, and only then does
            // CurrentScannerGroupChanged run.
            vm.CurrentScannerGroup = group;
            vm.CurrentScannerGroupChanged();
        }

        private void Import_Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void AllLOCAId_CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            (DataContext as LogViewerPaneViewModel).UpdateFromCheckedAllScannerLocaIds();
        }

        private void LOCAId_CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            (DataContext as LogViewerPaneViewModel).UpdateFromCheckedScannerLocaIds();
        }

        private void GroundLevelSignRule_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LogViewerPaneViewModel vm = (this.DataContext as LogViewerPaneViewModel);
            vm.UpdateReadSettingsSignRule();
            // Only the LOCA table gets a group refresh after the sign-rule update. Other tables
            // keep what they show.
            if (vm.CurrentTable.GroupName == "LOCA")
            {
                vm.CurrentScannerGroupChanged();
            }
        }
    }
}
