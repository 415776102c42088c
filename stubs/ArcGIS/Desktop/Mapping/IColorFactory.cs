// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.IColorFactory).
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public interface IColorFactory
    {
        CIMColor RedRGB { get; }

        CIMColor GreenRGB { get; }
    }
}
