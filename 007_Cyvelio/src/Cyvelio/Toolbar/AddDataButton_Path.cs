/*
 * Toolbar button whose click sends an add-data-from-URL event, with itself as sender, to the
 * ground-model module.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class AddDataButton_Path : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.Current.HandleToolbarEvents(this, new ToolBarEventArgs{EventType = ToolBarEvent.ADD_DATA_FROM_URL});
        }
    }
}
