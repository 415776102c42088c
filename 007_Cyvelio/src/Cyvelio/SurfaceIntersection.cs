using System.Collections.Generic;

namespace Cyvelio
{
    /// <summary>
    /// A map surface crossed by the seismic line in the SEG-Y scanner: its 3D positions along the
    /// line, where its label goes in the sample view and the pixel range its positions fall in
    /// (null when none falls inside). Its drawn line (Line) comes with the scanner's view model.
    /// </summary>
    public class SurfaceIntersection
    {
        public List<Point3D> Coordinates { get; set; } = new List<Point3D>();
        public System.Windows.Point TextPoint { get; set; }
        public double? PixelMin { get; set; }
        public double? PixelMax { get; set; }
    }
}
