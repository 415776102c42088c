/*
 * Toolbar toggle for buffer drawing: each click flips the Checked state of its plug-in wrapper and
 * sends a DRAW_BUFFER event carrying that new state to the ground-model module.
 */
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;

namespace Cyvelio.Toolbar
{
    internal class DrawBuffer : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            // check state of toggle
            var toggle = FrameworkApplication.GetPlugInWrapper("Cyvelio_CrossSectionViewer_DrawBuffer", true);

            // A click toggles the button.
            toggle.Checked = !toggle.Checked;
            // Read after the flip, so the event carries the state the user just chose.
            var isPressed = toggle.Checked;

            GroundModelModule.Current.HandleToolbarEvents(this, new ToolBarEventArgs
            {
                EventType = ToolBarEvent.DRAW_BUFFER, Checked = isPressed
            });
        }
    }
}
