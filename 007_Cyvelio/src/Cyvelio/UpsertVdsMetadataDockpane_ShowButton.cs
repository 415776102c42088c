using ArcGIS.Desktop.Framework.Contracts;

namespace Cyvelio
{
    /// <summary>
    /// Button implementation to show the DockPane.
    /// </summary>
    public class UpsertVdsMetadataDockpane_ShowButton : Button
    {
        /// <summary>
        /// Activates the dockpane through its view model singleton.
        /// </summary>
        protected override void OnClick()
        {
            UpsertVdsMetadataDockpaneViewModel.Show();
        }
    }
}
