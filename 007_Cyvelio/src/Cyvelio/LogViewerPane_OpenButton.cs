/*
 * Add-in button handler that opens the log viewer pane for the active map view, and shows a
 * message instead when no 2D map view is active.
 */
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Core.Events;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework.Dialogs;

namespace Cyvelio
{
    internal class LogViewerPane_OpenButton : Button
    {
        protected override void OnClick()
        {
            if (MapView.Active == null || MapView.Active.ViewingMode != ArcGIS.Core.CIM.MapViewingMode.Map)
            {
                MessageBox.Show("Please activate a 2D map.");
                return;
            }

            LogViewerPaneViewModel.Create(MapView.Active);
        }
    }
}
