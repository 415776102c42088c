// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMGenericView): the view state of a custom
// pane, its DAML pane id and free-form properties.
namespace ArcGIS.Core.CIM
{
    public class CIMGenericView : CIMView
    {
        public string ViewType { get; set; }

        public Dictionary<string, object> ViewProperties { get; set; }
    }
}
