/*
 * Declares a disposable reader that returns raw raster data for a trace and sample window at a
 * given output size.
 */
using System;

namespace Cyvelio
{
    public interface RasterReader : IDisposable
    {
        public RawRasterData read(int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax);
    }
}
