using ArcGIS.Desktop.Framework.Contracts;

namespace Cyvelio
{
    /// <summary>
    /// Button implementation to show the DockPane.
    /// </summary>
    internal class DepthConvertDataDockPane_ShowButton : Button
    {
        protected override void OnClick()
        {
            DepthConvertDataViewModel.Show();
        }
    }
}
