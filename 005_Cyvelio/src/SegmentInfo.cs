/*
 * Plain property holders describe a segment of traces: a start and a stop bin, each with inline
 * and crossline numbers and ensemble X and Y coordinates, plus a primary key and trace start and
 * stop numbers.
 */
namespace Cyvelio
{
    public class BinInfoStart
    {
        public int crosslineNumber { get; set; }
        public double ensembleXCoordinate { get; set; }
        public double ensembleYCoordinate { get; set; }
        public int inlineNumber { get; set; }
    }

    public class BinInfoStop
    {
        public int crosslineNumber { get; set; }
        public double ensembleXCoordinate { get; set; }
        public double ensembleYCoordinate { get; set; }
        public int inlineNumber { get; set; }
    }

    public class SegmentInfo
    {
        public BinInfoStart binInfoStart { get; set; }
        public BinInfoStop binInfoStop { get; set; }
        public int primaryKey { get; set; }
        public int traceStart { get; set; }
        public int traceStop { get; set; }
    }
}
