// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Core.CIM.CIMColor): an RGB colour with alpha (0-100).
namespace ArcGIS.Core.CIM
{
    public class CIMColor : CIMObject
    {
        public double R { get; set; }
        public double G { get; set; }
        public double B { get; set; }
        public double Alpha { get; set; } = 100;

        /// <summary>A fully transparent colour.</summary>
        public static CIMColor NoColor() => new CIMColor { Alpha = 0 };
    }
}
