// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMView, CIMGenericView): the saved state
// of a pane; a generic view keeps its own properties by name.
using System.Collections.Generic;

namespace ArcGIS.Core.CIM
{
    public abstract class CIMView : CIMObject
    {
        public int InstanceID { get; set; }
    }

    public class CIMGenericView : CIMView
    {
        public string ViewType { get; set; }
        public IDictionary<string, object> ViewProperties { get; set; }
    }
}
