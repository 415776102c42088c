/*
 * Plain data classes that describe a scan of a SEG-Y dataset: global sample settings plus a list
 * of segments, each with start and stop bins and a trace range. The lower-camel-case property
 * names serve as the JSON names when System.Text.Json uses default settings. Validate returns the
 * first problem it finds as a message, or an empty string when every check passes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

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
    public class SegyScanInfo
    {
        public int dataSampleFormatCode { get; set; }
        public string headerEndianness { get; set; }
        public int sampleCount { get; set; }
        public double sampleInterval { get; set; }
        public IList<SegmentInfo> segmentInfo { get; set; }
        public double startTime { get; set; }
        public int traceCount { get; set; }

        /// <summary>
        /// Treats int.MinValue and int.MaxValue as invalid, so any checked field holding either
        /// extreme fails validation.
        /// </summary>
        static bool IsValidInt(int value)
        { return value > int.MinValue && value < int.MaxValue; }

        
        /// <summary>
        /// Checks run in order and stop at the first failure, so at most one message is returned.
        /// </summary>
        public string Validate(bool is2D)
        {
            if (!IsValidInt(sampleCount))
            {
                return "Invalid sample count.";
            }

            if (segmentInfo == null || segmentInfo.Count == 0)
            {
                return "No valid segments found.";
            }

            // 2d data should have one SegmentInfo
            if (is2D)
            {
                if (segmentInfo.Count != 1)
                {
                    return "More than one segment found in 2d data.";
                }
                var segment = segmentInfo[0];
                // The trace range is inclusive: traceStart 0 and traceStop 99 require traceCount
                // 100.
                if ( (segment.traceStop - segment.traceStart) + 1 != traceCount)
                {
                    return "Trace count should be aligned with trace start/stop.";
                }
            }

            // Only inline and crossline numbers are checked here; coordinates, and the trace
            // ranges of data that is not 2D, are not checked.
            foreach (var segment in segmentInfo)
            {
                if (!IsValidInt(segment.binInfoStart.inlineNumber) || !IsValidInt(segment.binInfoStart.crosslineNumber) ||
                    !IsValidInt(segment.binInfoStop.inlineNumber) || !IsValidInt(segment.binInfoStop.crosslineNumber))
                {
                    return "Segment info contains incorrect value.";
                }
            }

            return "";
            
        }
    }
}
