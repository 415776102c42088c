/*
 * Toolbar button whose click asks the web app for a screenshot of the active window.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class ScreenShot : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.REQ_ACTIVE_WINDOW_SCREENSHOT);
        }
    }
}
