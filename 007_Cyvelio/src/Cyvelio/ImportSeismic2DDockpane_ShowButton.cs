/*
 * Ribbon button whose click opens the 2D seismic import dockpane through its view model.
 */
using ArcGIS.Desktop.Framework.Contracts;

namespace Cyvelio
{
    internal class ImportSeismic2DDockpane_ShowButton : Button

    {
        protected override void OnClick()

        {
            ImportSeismic2DDockpaneViewModel.Show();
        }
    }
}
