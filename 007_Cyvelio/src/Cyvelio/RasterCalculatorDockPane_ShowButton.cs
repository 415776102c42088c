using System.Windows;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;

namespace Cyvelio
{
    /// <summary>
    /// Button implementation to show the DockPane.
    /// </summary>
    internal class RasterCalculatorDockPane_ShowButton : Button
    {
        /// <summary>
        /// Each click calls the view model's static Show; the button keeps no state.
        /// </summary>
        protected override void OnClick()
        {
            RasterCalculatorDockPaneViewModel.Show();
        }
    }
}
