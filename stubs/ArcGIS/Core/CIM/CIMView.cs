// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMView): the saved state of a pane's view.
namespace ArcGIS.Core.CIM
{
    public abstract class CIMView : CIMObject
    {
        /// <summary>The pane instance the state belongs to.</summary>
        public int InstanceID { get; set; }
    }
}
