using System.Collections.Generic;
using System.Windows;

namespace Cyvelio
{
    /// <summary>
    /// One map surface where it crosses the seismic section in the scanner: its 3D point under each
    /// trace of the current image (null where the surface has no value there), and the pixel line
    /// and label position the scanner works out from those points.
    /// </summary>
    public class SurfaceIntersection
    {
        public string Name { get; set; }

        /// <summary>One entry per trace of the current image, in image order.</summary>
        public List<Point3D> Coordinates { get; set; } = new List<Point3D>();

        public SegmentedPolyLine Line { get; set; } = new SegmentedPolyLine();

        public Point TextPoint { get; set; }

        /// <summary>The smallest and largest pixel row of the line; null when no point fell inside the image.</summary>
        public double? PixelMin { get; set; }

        public double? PixelMax { get; set; }
    }
}
