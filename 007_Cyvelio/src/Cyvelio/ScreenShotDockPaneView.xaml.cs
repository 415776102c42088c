/*
 * Code-behind for the screenshot dock pane view; its constructor only loads the XAML-defined
 * layout.
 */
using ArcGIS.Desktop.Framework.Contracts;
using System.Windows.Controls;

namespace Cyvelio
{
    public partial class ScreenShotDockPaneView : UserControl
    {
        public ScreenShotDockPaneView()
        {
            InitializeComponent();
        }
    }
}
