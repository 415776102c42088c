using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// The view of the Options page; its DataContext is the ApplicationSettingsViewModel.
    /// </summary>
    public partial class ApplicationSettingsView : UserControl
    {
        public ApplicationSettingsView()
        {
            InitializeComponent();
        }
    }
}
