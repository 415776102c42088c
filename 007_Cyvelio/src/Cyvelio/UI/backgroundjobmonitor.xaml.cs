/*
 * Builds the job monitor control from XAML and binds it to a new BackgroundJobMonitorViewModel.
 */
using System.Windows.Controls;

namespace Cyvelio.UI {
    public partial class BackgroundJobMonitor : UserControl {

        public BackgroundJobMonitor() {
            InitializeComponent();
            DataContext = new BackgroundJobMonitorViewModel();
        }
    }
}
