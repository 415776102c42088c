using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>The view of the AGS Scanner pane; its DataContext is the LogViewerPaneViewModel.</summary>
    public partial class LogViewerPaneView : UserControl
    {
        public LogViewerPaneView()
        {
            InitializeComponent();
        }
    }
}
