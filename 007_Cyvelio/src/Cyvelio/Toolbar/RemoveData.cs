/*
 * Toolbar button that asks for confirmation and then sends a DELETE_ALL_ITEMS event to the
 * ground-model module to empty the viewer.
 */
using ArcGIS.Desktop.Framework.Dialogs;
using System.Windows;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace Cyvelio.Toolbar
{
    internal class RemoveData : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            var result = MessageBox.Show("This will remove all data from the Cyvelio viewer. Continue?",
                "Remove Data",
                MessageBoxButton.OKCancel);

            // Only OK proceeds; Cancel or closing the box leaves the data in place.
            if (result == MessageBoxResult.OK)
            {
                GroundModelModule.Current.HandleToolbarEvents(this,
                    new ToolBarEventArgs { EventType = ToolBarEvent.DELETE_ALL_ITEMS });
            }
        }
    }
}
