using System.Windows.Controls;

namespace Cyvelio.CsvScanner;

/// <summary>The view of the LAS Import pane; its DataContext is the LasScannerPaneViewModel.</summary>
public partial class LasScannerPaneView : UserControl
{
    public LasScannerPaneView()
    {
        InitializeComponent();
    }
}
