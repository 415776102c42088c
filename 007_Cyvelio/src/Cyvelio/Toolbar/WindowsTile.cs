/*
 * Toolbar button whose click sends the WINDOWS_TILE message to the web app.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class WindowsTile : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.WINDOWS_TILE);
        }
    }
}
