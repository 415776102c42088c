/*
 * Toolbar button whose click calls TOCViewModel.Show to display that view.
 */
using ArcGIS.Desktop.Framework.Contracts;

namespace Cyvelio
{
    internal class TOC_RefreshButton : Button
    {
        protected override void OnClick()
        {
            TOCViewModel.Show();
        }
    }
}
