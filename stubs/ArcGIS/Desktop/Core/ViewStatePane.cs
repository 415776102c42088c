// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.ViewStatePane): a pane whose view
// state (a CIMView) the host saves with the project and hands back when it restores the pane.
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Core
{
    public abstract class ViewStatePane : Pane
    {
        protected ViewStatePane(CIMView view)
        {
        }

        public abstract CIMView ViewState { get; }
    }
}
