// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMView): the saved state of a pane's
// view, which the project keeps and hands back when the pane is restored.
namespace ArcGIS.Core.CIM
{
    public abstract class CIMView : CIMObject
    {
        public int InstanceID { get; set; }
    }
}
