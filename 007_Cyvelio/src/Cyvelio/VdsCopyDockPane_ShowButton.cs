/*
 * Ribbon button that opens the VDS copy pane through VdsCopyDockPaneViewModel.Show.
 */
using ArcGIS.Desktop.Framework.Contracts;

namespace Cyvelio
{
    internal class VdsCopyDockPane_ShowButton : Button
    {
        protected override void OnClick()
        {
            VdsCopyDockPaneViewModel.Show();
        }
    }
}
