using System.Collections.Generic;
using System.Windows.Media;

namespace Cyvelio
{
    /// <summary>
    /// A line drawn as separate runs of points: a gap between two runs is left open.
    /// </summary>
    public class SegmentedPolyLine
    {
        public List<PointCollection> Segments { get; } = new List<PointCollection>();

        public void AddPoints(PointCollection points)
        {
            Segments.Add(points);
        }
    }
}
