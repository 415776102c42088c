// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMStandardDataConnection): a dataset in a
// workspace (e.g. DATABASE=C:\data\project.gdb and a feature class name).
namespace ArcGIS.Core.CIM
{
    public class CIMStandardDataConnection : CIMDataConnection
    {
        public string WorkspaceConnectionString { get; set; }
        public string Dataset { get; set; }
    }
}
