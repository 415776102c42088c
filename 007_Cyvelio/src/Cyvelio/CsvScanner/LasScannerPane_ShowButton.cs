using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;

namespace Cyvelio.CsvScanner
{
    internal class LasScannerPane_ShowButton : Button
    {
        /// <summary>As the CSV pane, the LAS pane opens only for an active 2D map view.</summary>
        protected override void OnClick()
        {
            if (MapView.Active?.ViewingMode == ArcGIS.Core.CIM.MapViewingMode.Map)
                LasScannerPaneViewModel.Create(MapView.Active);
            else
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Please activate a 2D map.");
        }
    }
}
