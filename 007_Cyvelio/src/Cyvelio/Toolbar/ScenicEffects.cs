/*
 * Toolbar toggle for scenic effects: each click flips the Checked state of its plug-in wrapper,
 * then reports the new state to the ground-model module in a SCENIC_EFFECTS event.
 */
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;

namespace Cyvelio.Toolbar
{
    internal class ScenicEffects : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            var toggle =  FrameworkApplication.GetPlugInWrapper("Cyvelio_ScenicEffects", true);

            // A click toggles the button.
            toggle.Checked = !toggle.Checked;
            var isPressed = toggle.Checked;

            GroundModelModule.Current.HandleToolbarEvents(this, new ToolBarEventArgs
            {
                EventType = ToolBarEvent.SCENIC_EFFECTS, Checked = isPressed
            });
        }
    }
}
