/*
 * Toolbar toggle for the color legend: each click flips the Checked state of its plug-in wrapper,
 * then reports the new state to the ground-model module in a COLOR_LEGEND event.
 */
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;

namespace Cyvelio.Toolbar
{
    internal class ColorLegend:ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            var toggle = FrameworkApplication.GetPlugInWrapper("Cyvelio_ColorLegend", true);

            // A click toggles the button.
            toggle.Checked = !toggle.Checked;
            var isPressed = toggle.Checked;

            GroundModelModule.Current.HandleToolbarEvents(this, new ToolBarEventArgs
            {
                EventType = ToolBarEvent.COLOR_LEGEND, Checked = isPressed
            });
        }
    }
}
