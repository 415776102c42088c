// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.IColorFactory): the colors the
// color factory hands out.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public interface IColorFactory
    {
        CIMColor RedRGB { get; }
        CIMColor GreenRGB { get; }
        CIMColor BlueRGB { get; }
        CIMColor BlackRGB { get; }
        CIMColor GreyRGB { get; }
        CIMColor CreateRGBColor(double red, double green, double blue, double alpha = 100);
    }
}
