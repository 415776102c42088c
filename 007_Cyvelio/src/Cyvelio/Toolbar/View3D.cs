/*
 * Toolbar button whose click sends the VIEW_3D message to the web app.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class View3D : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.VIEW_3D);
        }
    }
}
