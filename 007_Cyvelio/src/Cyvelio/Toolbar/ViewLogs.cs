/*
 * Toolbar button whose click sends the VIEW_LOG_VIEW message to the web app.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class ViewLogs : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.VIEW_LOG_VIEW);
        }
    }
}
