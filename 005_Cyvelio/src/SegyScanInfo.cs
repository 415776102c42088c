/*
 * Holds summary values from a SEG-Y scan and checks them for consistency. Validate returns an
 * empty string when every check passes, and otherwise the message of the first check that fails,
 * in the order written.
 */
using System.Collections.Generic;


namespace Cyvelio
{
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
       /// Only the two extreme int values fail, so zero and negative values pass.
       /// </summary>
       private static bool IsValidInt(int value) => (value > int.MinValue) && (value < int.MaxValue);
       

        public string Validate(bool is2D)
        {
            if (!IsValidInt(sampleCount)) return "Invalid sample count.";
            if (segmentInfo == null || segmentInfo.Count == 0) return "No valid segments found.";

            if (is2D)
            {
                if (segmentInfo.Count != 1) return "More than one segment found in 2d data.";
                SegmentInfo segment = segmentInfo[0];
                // The stop index is inclusive, so traces 1 to 100 must match a traceCount of 100.
                if ((segment.traceStop - segment.traceStart + 1) !=  traceCount) return "Trace count should be aligned with trace start/stop.";
            }

            // Start and stop bins of every segment are checked, for 2D and 3D alike.
            foreach (SegmentInfo segment in this.segmentInfo)
            {
                if (!(IsValidInt(segment.binInfoStart.inlineNumber) &&
                    IsValidInt(segment.binInfoStart.crosslineNumber) &&
                    IsValidInt(segment.binInfoStop.inlineNumber) &&
                    IsValidInt(segment.binInfoStop.crosslineNumber))) return "Segment info contains incorrect value.";
            }

            return "";
        }
    }
}
