/*
 * Toolbar button whose click sends a ClipToBuffer event, with itself as sender, to the
 * ground-model module.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class ClipToBuffer : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.Current.HandleToolbarEvents(this, new ToolBarEventArgs{EventType = ToolBarEvent.ClipToBuffer});
        }
    }
}
