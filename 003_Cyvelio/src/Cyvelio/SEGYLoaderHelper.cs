/*
 * Wraps an OpenVDS SegyLoader with per-trace convenience calls and two caches. The binary header
 * is fetched on first use and kept, and trace headers are kept per trace index once read. GetTrace
 * also stores the fetched samples as the current trace, which GetSamples returns, so those two
 * calls must be made in that order.
 */
using CyvelioOpenVdsToolsManaged;
using System;
using System.Runtime.CompilerServices;

namespace Cyvelio
{
    public class SEGYLoaderHelper
    {
        SegyLoader loader;
        byte[] binaryHeader;
        float[] currentTraceSamples;
        /// <summary>
        /// One slot per trace, sized from the loader's trace count at construction; a null slot
        /// means that header has not been fetched yet.
        /// </summary>
        private byte[][] trace_cache;
        private long trace_count;
        public SEGYLoaderHelper(SegyLoader loader_)
        {
            loader = loader_;
            // An empty array marks the binary header as not yet read.
            binaryHeader = new byte[] { };
            currentTraceSamples = new float[] { };

            trace_count = loader.GetNumberOfTraces();
            trace_cache = new byte[trace_count][];
        }

        public Int64 NumberOfTraces()
        {
            return trace_count;
        }

        public Int32 NumberOfSamplesPerTrace()
        {
            return GetBinaryHeaderValue(Segy.BinaryHeaderFields.NumberOfSamplesPerTrace.ByteLocation, (int)Segy.BinaryHeaderFields.NumberOfSamplesPerTrace.FieldWidth);
        }

        public string GetTextualHeader()
        {
            var header = loader.ReadTextualHeader();
            // The textual header is always decoded as EBCDIC here, through code page 37 in
            // EncodeTextualFileHeader.
            var encoding = SEGYReader.CharacterEncoding.EBCDIC;
            var res = SEGYReader.EncodeTextualFileHeader(header, encoding);
            return res;
        }

        public Int32 GetBinaryHeaderValue(Int32 position, Int32 width)
        {
            if (binaryHeader.Length == 0)
                binaryHeader = loader.ReadBinaryHeader();
            // Binary header positions are absolute in the file, so 3221 reaches the loader as 21.
            return loader.ReadFieldFromHeader(binaryHeader, position - 3200, width);
        }

        public Int32 GetTraceHeaderValue(Int64 trace, Int32 position, Int32 width)
        {
            byte[] data;
            // trace must lie in 0..NumberOfTraces()-1; outside that range, the array access throws
            // IndexOutOfRangeException.
            if (trace_cache[trace] == null)
            {
                data = loader.GetTraceHeader(trace);
                trace_cache[trace] = data;
                return loader.ReadFieldFromHeader(data, position, width);
            }
            else
            {
                data = trace_cache[trace];
                return loader.ReadFieldFromHeader(data, position, width);

            }
        }

        public int GetTraceHeaderValue(byte[] header, Int32 position, Int32 width)
        {
            return loader.ReadFieldFromHeader(header, position, width);
        }

        public byte[][] GetTraceHeaders(long start, long end)
        {
            // Headers returned here bypass trace_cache and are not stored.
            return loader.GetTraceHeaders(start, end);
        }


        public void GetTrace(Int64 tracenumber)
        {
            var trace = loader.GetTrace(tracenumber);
            var ch = trace.header;
            // Refreshes the header cache with the header that arrived together with the samples.
            trace_cache[tracenumber] = ch;
            currentTraceSamples = trace.samples;
        }
        public float[] GetSamples()
        {
            return currentTraceSamples;
        }
        public float GetSample(Int64 trace, Int32 sample)
        {
            // This loads the whole trace on every call, so reading many samples of one trace costs
            // less through GetTrace followed by GetSamples.
            GetTrace(trace);
            return GetSamples()[sample];
        }

        public CyvelioOpenVdsToolsManaged.Trace[] GetTraces(long start, long end)
        {
            return loader.GetTraces(start, end);
         }


    }
}
