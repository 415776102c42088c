/*
 * An ArcGIS Pro ribbon button whose click calls the static Show on ScreenShotDockPaneViewModel.
 */
using ArcGIS.Desktop.Framework.Contracts;

namespace Cyvelio
{
    internal class ScreenShotDockPane_ShowButton : Button
    {
        protected override void OnClick()
        {
            // show the dock pane
            ScreenShotDockPaneViewModel.Show();
        }
    }
}
