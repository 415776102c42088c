// Stand-in for the ArcGIS Pro host SDK: placeholder until the core types land (not committed).
namespace ArcGIS.Core.CIM { internal class PendingCim { } }
namespace ArcGIS.Core.Data { internal class PendingData { } }
namespace ArcGIS.Core.Geometry { internal class PendingGeometry { } }
