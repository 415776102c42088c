// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Core.ViewStatePane): a pane whose view
// state the project saves and hands back to the pane's constructor when it is restored.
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
