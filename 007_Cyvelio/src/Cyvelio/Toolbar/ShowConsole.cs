/*
 * Asks the module to show the console through its shared toolbar event handler.
 */
using System.Runtime.CompilerServices;
using ArcGIS.Core.Internal.CIM;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;

namespace Cyvelio.Toolbar
{
    class ShowConsole : Button
    {
        protected override void OnClick()
        {
            GroundModelModule.Current.HandleToolbarEvents(this, new ToolBarEventArgs() { EventType = ToolBarEvent.SHOW_CONSOLE });
        }
    }
}
