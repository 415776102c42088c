/*
 * Button handler that opens the CSV scanner pane for the active map view, but only when that view
 * exists and shows a 2D map.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;


namespace Cyvelio.CsvScanner
{
    internal class CsvScannerPane_ShowButton : Button
    {
        protected override void OnClick()
        {
            // A null active view or a 3D scene both stop here, before the pane is created.
            if (MapView.Active == null || MapView.Active.ViewingMode != MapViewingMode.Map)
            {
                MessageBox.Show("Please activate a 2D map.");
                return;
            }

            CsvScannerPaneViewModel.Create(MapView.Active);
        }
    }
}
