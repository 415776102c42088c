using System.Windows.Controls;

namespace Cyvelio.CsvScanner;

/// <summary>The view of the CSV Import pane; its DataContext is the CsvScannerPaneViewModel.</summary>
public partial class CsvScannerPaneView : UserControl
{
    public CsvScannerPaneView()
    {
        InitializeComponent();
    }
}
