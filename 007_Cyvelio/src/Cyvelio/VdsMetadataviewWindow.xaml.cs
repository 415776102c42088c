using System.Windows;
using System.Windows.Controls;


namespace Cyvelio;

/// <summary>
/// Interaction logic for VdsMetadataViewWindow.xaml
/// </summary>
public partial class VdsMetadataViewWindow : Window
{
    public VdsMetadataViewWindow()
    {
        InitializeComponent();
        
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Columns are generated from the bound items, so there are none when the grid is empty. The
    /// last one is star-sized to take up the remaining width.
    /// </summary>
    private void DataGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataGrid.Columns.Count > 0)
        {
            // Get the last column
            DataGridColumn lastColumn = DataGrid.Columns[DataGrid.Columns.Count - 1];

            // Set width to fill remaining
            lastColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        }
    }
}
