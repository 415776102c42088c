/*
 * Toolbar button whose click asks the ground-model module to check the license server heartbeat.
 */
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class CheckLicenseServerConnection : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.Current.CheckLicenseServerHeartBeat();
        }
    }
}
