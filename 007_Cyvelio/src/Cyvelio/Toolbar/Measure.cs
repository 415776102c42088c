/*
 * Toolbar button whose click sends the MEASURE message to the web app.
 */
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class Measure : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.MEASURE);
        }
    }
}
