/*
 * Plain value type holding a histogram bin's index, float count, and double lower and upper
 * bounds.
 */
namespace Cyvelio.OpenCVUtilities
{
    public struct HistogramBin
    {
        public int bin { get; set; }
        public float count { get; set; }
        public double upper { get; set; }
        public double lower { get; set; }
    }
}
