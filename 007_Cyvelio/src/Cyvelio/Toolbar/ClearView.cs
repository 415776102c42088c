/*
 * Toolbar button whose click sends the CLEAR_VIEW message to the web app through the module's
 * static sender.
 */
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using Cyvelio.XSec2D.Models;

namespace Cyvelio.Toolbar
{
    internal class ClearView : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.CLEAR_VIEW);
        }
    }
}
