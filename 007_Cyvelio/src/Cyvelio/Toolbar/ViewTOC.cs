/*
 * Toolbar button whose click sends a VIEW_TOC event, with itself as sender, to the ground-model
 * module.
 */
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class ViewTOC : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.Current.HandleToolbarEvents(this, new ToolBarEventArgs
            {
                EventType = ToolBarEvent.VIEW_TOC
            });
        }
    }
}
