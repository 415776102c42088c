using Cyvelio.CloudBrowser.Actions;
using System.Windows.Controls;

namespace Cyvelio
{
    public partial class CloudBrowserDockPaneView
    {
        /// <summary>
        /// View in scanner and Convert to VDS for SEG-Y; Convert To Features, Copy VDS and Upload VDS
        /// for VDS.
        /// </summary>
        partial void RegisterSeismicActions(ContextMenu menu)
        {
            SegyActions.RegisterActions(menu);
            VdsActions.RegisterActions(menu);
        }
    }
}
