using System.Windows;
using System.Windows.Controls;

namespace Cyvelio.UI.AdjustZ;

/// <summary>
/// DockPane content for Adjust Z. Code-behind is intentionally thin.
/// </summary>
public partial class AdjustZDockPaneView : UserControl
{
    /// <summary>
    /// The markup binds to the pane's view model, so nothing else is wired here.
    /// </summary>
    public AdjustZDockPaneView()
        : base()
    {
        InitializeComponent();
    }
}
