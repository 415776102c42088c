// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMGenericView): the saved state of a
// custom pane: its DAML id and the properties the add-in stores in it.
namespace ArcGIS.Core.CIM
{
    public class CIMGenericView : CIMView
    {
        public string ViewType { get; set; }
        public Dictionary<string, object> ViewProperties { get; set; }
    }
}
