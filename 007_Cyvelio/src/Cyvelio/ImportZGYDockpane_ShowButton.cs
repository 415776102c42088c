/*
 * Button whose OnClick only calls the static ImportZGYDockpaneViewModel.Show, nothing else.
 */
using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio.DataModel;


namespace Cyvelio
{
    internal class ImportZGYDockpane_ShowButton : Button
    {

        protected override void OnClick()
        {

            ImportZGYDockpaneViewModel.Show();
        
        }
    }
}
