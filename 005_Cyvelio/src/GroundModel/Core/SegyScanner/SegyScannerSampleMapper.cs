/*
 * Maps a vertical pixel row of a scanned trace set back to world Z, after aligning traces that
 * start at different vertical positions. The constructor stores the trace range, the per-trace
 * time and depth offsets and the axis. It then works out once, per trace, how many samples that
 * trace's start lies below the smallest start, and keeps the smallest start separately. PixelToZ
 * subtracts that per-trace padding from the row before the axis turns it into Z, then adds the
 * trace's own offsets back; time sets use milliseconds and depth sets use metres.
 */
using System.Linq;

namespace Cyvelio.GroundModel.Core.SegyScanner;

/// <summary>
/// Pure math: Z <-> vertical pixel for a scanner set.
/// </summary>
public sealed class SegyScannerSampleMapper
{
    private readonly VerticalAxis _axis;
    /// <summary>
    /// Called on every conversion, so PixelToZ sees the current velocity, while the padding keeps
    /// the velocity read at construction.
    /// </summary>
    private readonly System.Func<double> _velocityMsProvider;

    public long TraceStart { get; }
    public long TraceCount { get; }
    public int SampleCount { get; }
    /// <summary>
    /// Both offset arrays are indexed by trace - TraceStart and need TraceCount entries.
    /// </summary>
    public double[] TimeOffsets { get; }
    public double[] DepthOffsets { get; }

    /// <summary>Minimum offset subtracted from every trace.</summary>
    public double ConstantVerticalOffset { get; private set; }

    /// <summary>Per-trace vertical offset in samples.</summary>
    public int[] VariableVerticalOffsetSamples { get; private set; } = System.Array.Empty<int>();

    public SegyScannerSampleMapper(
        long traceStart,
        long traceCount,
        int sampleCount,
        VerticalAxis axis,
        double[] timeOffsets,
        double[] depthOffsets,
        System.Func<double> velocityMsProvider)
    {
        _axis = axis;
        _velocityMsProvider = velocityMsProvider
            ?? throw new System.ArgumentNullException(nameof(velocityMsProvider));
        TraceStart = traceStart;
        TraceCount = traceCount;
        SampleCount = sampleCount;
        TimeOffsets = timeOffsets;
        DepthOffsets = depthOffsets;
        // Must run last, because it reads the properties assigned above.
        CalculatePixelPadding();
    }

    public bool DomainIsTime() => _axis.Domain == SeismicZDomain.Time;

    public bool DomainIsDepth() => _axis.Domain == SeismicZDomain.Depth;

    private void CalculatePixelPadding()
    {
        if (DomainIsTime())
        {
            var depthTimes = new double[TraceCount];
            for (long tr = 0; tr < TraceCount; tr++)
            {
                // The depth offset becomes TWT in ms: 15 m at 1500 m/s gives 0.02 s, which is 20
                // ms.
                var depthMs = UnitConversions.ConvertFromTo(
                    TimeDepthConverter.DepthToTwt(DepthOffsets[tr], _velocityMsProvider.Invoke()),
                    VerticalUnit.S, VerticalUnit.MS);
                depthTimes[tr] = TimeOffsets[tr] + depthMs;
            }

            var (shifted, minVal) = ShiftToZeroMin(depthTimes);
            ConstantVerticalOffset = minVal;
            // Convert.ToInt32 rounds to the nearest whole sample, with ties going to even.
            VariableVerticalOffsetSamples = shifted
                .Select(x => System.Convert.ToInt32(_axis.SampleAtZ(x, VerticalUnit.MS)))
                .ToArray();
            return;
        }

        // DEPTH domain
        var (shiftedDepths, minDepths) = ShiftToZeroMin(DepthOffsets.ToList());
        ConstantVerticalOffset = minDepths;
        VariableVerticalOffsetSamples = shiftedDepths
            .Select(x => System.Convert.ToInt32(_axis.SampleAtZ(x, VerticalUnit.M)))
            .ToArray();
    }

    /// <summary>
    /// Vertical pixel row -> world Z (TWT ms for TIME domain, depth m for
    /// DEPTH domain). trace is an ABSOLUTE trace number.
    /// </summary>
    public double PixelToZ(long trace, int pixelY)
    {
        // The arrays are relative, so a trace outside the range throws IndexOutOfRangeException.
        var i = trace - TraceStart;
        if (DomainIsTime())
        {
            var twt = UnitConversions.ConvertFromTo(
                TimeDepthConverter.DepthToTwt(DepthOffsets[i], _velocityMsProvider.Invoke()),
                VerticalUnit.S, VerticalUnit.MS);
            var timeOffset = TimeOffsets[i];
            // A trace padded by 10 samples has its first sample at row 10.
            var sampleTime = pixelY - VariableVerticalOffsetSamples[i];
            return _axis.ZAtSample(sampleTime, VerticalUnit.MS) + timeOffset + twt;
        }

        var depthPart = DepthOffsets[i];
        var sampleDepth = pixelY - VariableVerticalOffsetSamples[i];
        var offsetZ = _axis.ZAtSample(sampleDepth, VerticalUnit.M);
        return depthPart + offsetZ;
    }

    /// <summary>
    /// Returns the values minus their minimum, together with that minimum: [100, 140] gives ([0,
    /// 40], 100). Empty input makes Min throw.
    /// </summary>
    private static (System.Collections.Generic.List<double> shifted, double min) ShiftToZeroMin(
        System.Collections.Generic.IEnumerable<double> values)
    {
        var asList = values.ToList();
        var min = asList.Min();
        return (asList.Select(v => v - min).ToList(), min);
    }
}
