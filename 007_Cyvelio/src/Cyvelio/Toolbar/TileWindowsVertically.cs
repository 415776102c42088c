/*
 * Toolbar button whose click sends the WINDOWS_SIDE_BY_SIDE_VERTICAL message to the web app.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class TileWindowsVertically : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.WINDOWS_SIDE_BY_SIDE_VERTICAL);
        }
    }
}
