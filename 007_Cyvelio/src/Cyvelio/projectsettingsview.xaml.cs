using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// The view of the project settings page; its DataContext is the ProjectSettingsViewModel.
    /// </summary>
    public partial class ProjectSettingsView : UserControl
    {
        public ProjectSettingsView()
        {
            InitializeComponent();
        }
    }
}
