/*
 * Toolbar button whose click sends the WINDOWS_SIDE_BY_SIDE message to the web app.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class TileWindowsHorizontally:ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.WINDOWS_SIDE_BY_SIDE);
        }
    }
}
