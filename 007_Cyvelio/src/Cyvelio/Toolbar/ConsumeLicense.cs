/*
 * Toolbar button whose click asks the ground-model module to consume a license.
 */
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace Cyvelio.Toolbar
{
    internal class ConsumeLicense : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.Current.ConsumeLicense();
        }
    }
}
