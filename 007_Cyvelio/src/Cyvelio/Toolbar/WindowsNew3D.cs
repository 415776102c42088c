/*
 * Toolbar button whose click sends the NEW_WINDOW_3D message to the web app.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class WindowsNew3D : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.NEW_WINDOW_3D);
        }
    }
}
