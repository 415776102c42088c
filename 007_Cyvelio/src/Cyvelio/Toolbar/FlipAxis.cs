/*
 * Toolbar button whose click sends the FLIP_AXIS_2D message to the web app.
 */
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class FlipAxis : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.FLIP_AXIS_2D);
        }
    }
}
