// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.ColorFactory): named colours.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public sealed class ColorFactory : IColorFactory
    {
        private ColorFactory() { }

        public static IColorFactory Instance { get; } = new ColorFactory();

        public CIMColor RedRGB => new CIMColor { R = 255, G = 0, B = 0, Alpha = 100 };

        public CIMColor GreenRGB => new CIMColor { R = 0, G = 255, B = 0, Alpha = 100 };
    }
}
