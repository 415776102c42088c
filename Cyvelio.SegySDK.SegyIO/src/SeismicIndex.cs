/*
 * Produces per-trace index data by scanning a SEG-Y file, and reads the vertical sample extent
 * from the first trace header.
 */
using System.Collections.Generic;
using System.Linq;
using Cyvelio.SegySDK.FileIO;

using System;

namespace Cyvelio.SegySDK.SegyIO
{
    public static class SeismicIndex
    {
        public struct IndexBuilderData
        {
            public int InlineNo;
            public int CrosslineNo;
            public int SampleCount;
            public long Offset;
            public double X;
            public double Y;
        }

        /// <summary>
        /// Each entry's Offset is the byte position where that trace's header starts. Move reads at
        /// CurrentOffset and then advances it by TraceSize, so subtracting TraceSize gives that
        /// position back: 3600 for the first trace.
        /// </summary>
        public static List<IndexBuilderData> GenerateIndexFromSegyFile(FileReader reader)
        {
            var seismicIndex = new List<IndexBuilderData>();
            var traceScanner = new SegyTraceScanner(reader);
            while (traceScanner.Move())
            {
                var item = new IndexBuilderData();
                var traceHeaders = traceScanner.Headers;
                item.InlineNo = (int)traceHeaders["InlineNumber"];
                item.CrosslineNo = (int)traceHeaders["CrosslineNumber"];
                // A negative coordinate scalar divides, a positive one multiplies and 0 leaves the
                // value as it is.
                var scalar = traceHeaders["ScalarForCoordinates"];
                // Example: a scalar of -100 gives factor 0.01, so 123456 becomes 1234.56; a scalar
                // of 10 gives factor 10.
                var factor = scalar < 0 ? 1 / Math.Abs(scalar) : scalar > 0 ? scalar : 1;
                item.X = traceHeaders["SourceCoordinateX"] * factor;
                item.Y = traceHeaders["SourceCoordinateY"] * factor;
                item.Offset = traceScanner.CurrentOffset - traceScanner.TraceSize;
                seismicIndex.Add(item);
            }
            return seismicIndex;
        }
        /// <summary>
        /// Reads only the header at byte 3600. With revision fixed at 0, a SampleInterval of 2000
        /// becomes 0.002 s, and 1500 samples then span 0 to 3.0 s.
        /// </summary>
        public static VerticalExtent GetVerticalExtent(FileReader reader)
        {
            //read samples per trace info from next trace header for speed reason
            const int revision = 0;

            var traceHeader = new SegyTraceHeader(reader);
            var traceHeaders = traceHeader.Read(3600);
            var sampleInterval = traceHeaders["SampleInterval"];
            var sampleCount = traceHeaders["SamplesPerTrace"];
            var divider = revision == 0 ? 1000000.0 : 1000.0;
            sampleInterval = sampleInterval / divider;
            return new VerticalExtent(0, sampleCount * sampleInterval, sampleInterval, VerticalDomain.Time, VerticalUnitOfDomain.Seconds);
        }
    }
}
