/*
 * Toolbar button whose click notifies the ground-model module to release the license.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class ReleaseLicense : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            GroundModelModule.Current.ReleaseLicenseButtonClicked();
        }
    }
}
