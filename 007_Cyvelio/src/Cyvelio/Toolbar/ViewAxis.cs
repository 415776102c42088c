/*
 * Toolbar button whose click sends the VIEW_SCENE_AXIS message to the web app.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class ViewAxis : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.VIEW_SCENE_AXIS);
        }
    }
}
