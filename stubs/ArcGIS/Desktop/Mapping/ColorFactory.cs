// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.ColorFactory): RGB colors.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public sealed class ColorFactory : IColorFactory
    {
        public static IColorFactory Instance { get; } = new ColorFactory();

        public CIMColor RedRGB => CreateRGBColor(255, 0, 0);
        public CIMColor GreenRGB => CreateRGBColor(0, 255, 0);
        public CIMColor BlueRGB => CreateRGBColor(0, 0, 255);
        public CIMColor BlackRGB => CreateRGBColor(0, 0, 0);
        public CIMColor GreyRGB => CreateRGBColor(130, 130, 130);

        public CIMColor CreateRGBColor(double red, double green, double blue, double alpha = 100) =>
            new CIMColor { R = red, G = green, B = blue, Alpha = alpha };
    }
}
