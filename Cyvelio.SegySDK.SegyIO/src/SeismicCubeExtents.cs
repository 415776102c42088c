/*
 * Builds the inline (I), crossline (J) and sample extents of a seismic cube in one of two ways.
 * The first takes an already built list of per-trace index entries plus a given vertical extent.
 * The second scans every trace header of the file itself through SegyTraceScanner. Both return a
 * new SeismicCubeExtents whose properties are set only at construction.
 */
using System.Collections.Generic;
using System.Linq;
using Cyvelio.SegySDK.FileIO;

namespace Cyvelio.SegySDK.SegyIO
{
    public class SeismicCubeExtents
    {
        public HorizontalExtent IExtent { get; private set; }
        public HorizontalExtent JExtent { get; private set; }
        public VerticalExtent SampleExtent { get; private set; }
        public SeismicCubeExtents(HorizontalExtent iExtent, HorizontalExtent jExtent, VerticalExtent verticalExtent)
        {
            IExtent = iExtent;
            JExtent = jExtent;
            SampleExtent = verticalExtent;
        }
        /// <summary>
        /// The step is the span divided by one less than the number of distinct line numbers, using
        /// integer division. Inlines 100, 102, 104 give (104-100)/2 = 2, while 100, 101, 105 give
        /// 5/2 = 2. A single distinct value gives a step of 1. An empty list makes Min throw
        /// InvalidOperationException.
        /// </summary>
        public static SeismicCubeExtents GenerateFromSeismicIndex(List<SeismicIndex.IndexBuilderData> seismicIndex, VerticalExtent sampleExtent)
        {            
            var minInline = seismicIndex.Min(idx => idx.InlineNo);
            var maxInline = seismicIndex.Max(idx => idx.InlineNo);
            var minXline = seismicIndex.Min(idx => idx.CrosslineNo);
            var maxXline = seismicIndex.Max(idx => idx.CrosslineNo);

            var inlineCount = seismicIndex.Select(idx => idx.InlineNo).Distinct().Count();
            var xlineCount = seismicIndex.Select(idx => idx.CrosslineNo).Distinct().Count();

            var inlineDt = inlineCount > 1 ? (maxInline - minInline) / (inlineCount - 1) : 1;
            var xlineDt = xlineCount > 1 ? (maxXline - minXline) / (xlineCount - 1) : 1;

            var iExtent = new HorizontalExtent(minInline, maxInline, inlineDt);
            var jExtent = new HorizontalExtent(minXline, maxXline, xlineDt);
            return new SeismicCubeExtents(iExtent, jExtent, sampleExtent);
        }

        /// <summary>
        /// Reads every trace once, and SamplesPerTrace and SampleInterval come from the last trace
        /// read. If no trace is read, both line ranges stay at (0,0), both spacings stay at 1 and
        /// the vertical extent has zero length.
        /// </summary>
        public static SeismicCubeExtents GenerateFromFile(FileReader reader)
        {
            var revision = 0;
            var traceScanner = new SegyTraceScanner(reader);
            // Both ranges start at (0,0) and are reset to the line numbers of the first trace, so
            // the extent only covers line numbers that occur in the file.
            var iExtentBuilder = new Range<int>(0, 0);
            var isFirstTrace = true;
            var xExtentBuilder = new Range<int>(0, 0);
            var sampleCount = 0;
            var sampleInterval = 0.0;
            var lastInlineNo = 0;
            var lastXlineNo = 0;
            var sampleSpacingI = 1;
            var sampleSpacingJ = 1;
            while (traceScanner.Move())
            {
                var headers = traceScanner.Headers;
                var inlineNo = (int)headers["InlineNumber"];
                var xlineNo = (int)headers["CrosslineNumber"];
                var x = headers["SourceCoordinateX"];
                var y = headers["SourceCoordinateY"];

                sampleCount = (int)headers["SamplesPerTrace"];
                sampleInterval = headers["SampleInterval"];
                // Each spacing is the difference from the previous trace along the same line (or,
                // for inlines, across a change of inline), so
                // the value kept is the last one seen, not a consistent step. The start values of
                // 0 also make the first trace count if a line number is 0.
                if (inlineNo == lastInlineNo)
                {
                    sampleSpacingJ = xlineNo - lastXlineNo;
                }
                // Example: after trace (10, 3), a trace (11, 1) changes inline, so sampleSpacingI
                // becomes 1 while sampleSpacingJ keeps its value.
                if (xlineNo == lastXlineNo || (!isFirstTrace && inlineNo != lastInlineNo))
                {
                    sampleSpacingI = inlineNo - lastInlineNo;
                }
                lastInlineNo = inlineNo;
                lastXlineNo = xlineNo;

                if (isFirstTrace)
                {
                    iExtentBuilder = new Range<int>(inlineNo, inlineNo);
                    xExtentBuilder = new Range<int>(xlineNo, xlineNo);
                    isFirstTrace = false;
                }
                iExtentBuilder.UpdateMinMax(inlineNo);
                xExtentBuilder.UpdateMinMax(xlineNo);
            }

            // revision stays 0, so the divider is always 1,000,000 and SampleInterval, stored in
            // microseconds, becomes seconds. A value of 4000 gives 0.004, and 1001 samples then
            // span 0 to 4.004 s.
            var divider = revision == 0 ? 1000000.0 : 1000.0;
            sampleInterval = sampleInterval / divider;
            var iExtent = new HorizontalExtent(iExtentBuilder.Min, iExtentBuilder.Max, sampleSpacingI);
            var jExtent = new HorizontalExtent(xExtentBuilder.Min, xExtentBuilder.Max, sampleSpacingJ);
            var verticalExtent = new VerticalExtent(0, sampleCount * sampleInterval, sampleInterval, VerticalDomain.Time, VerticalUnitOfDomain.Seconds);
            return new SeismicCubeExtents(iExtent, jExtent, verticalExtent);
        }
    }
}
