// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.ColorFactory): ready-made colors.
using ArcGIS.Core.CIM;

namespace ArcGIS.Desktop.Mapping
{
    public class ColorFactory
    {
        public static ColorFactory Instance { get; } = new();

        private ColorFactory() { }

        public CIMColor GreenRGB => new CIMRGBColor { R = 0, G = 255, B = 0 };
    }
}
