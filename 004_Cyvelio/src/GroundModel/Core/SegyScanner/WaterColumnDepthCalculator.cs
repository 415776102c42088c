using System;

namespace Cyvelio.GroundModel.Core.SegyScanner
{
    /// <summary>
    /// Sea-floor depth estimation assuming the cursor sample index is itself in the water
    /// column. The two domain branches use a different formula:
    ///
    /// <list type="bullet">
    /// <item><description><see cref="SeismicZDomain.Depth"/>: the sample's depth is
    /// converted to meters. No velocity needed.</description></item>
    /// <item><description><see cref="SeismicZDomain.Time"/>: the sample's two-way time is
    /// converted to seconds and the velocity provider supplies water column speed (m/s)
    /// to convert it to depth.</description></item>
    /// </list>
    /// </summary>
    public sealed class WaterColumnDepthCalculator
    {
        private readonly VerticalAxis _axis;
        private readonly Func<double> _velocityMsProvider;

        /// <param name="velocityMsProvider">
        /// Returns water column speed in m/s. It is called on every
        /// <see cref="ComputeAssumingCursorIsInWaterColumn"/>, so the result always reflects the
        /// current velocity without re-construction.
        /// </param>
        public WaterColumnDepthCalculator(VerticalAxis axis, Func<double> velocityMsProvider)
        {
            _axis = axis;
            _velocityMsProvider = velocityMsProvider ?? throw new ArgumentNullException(nameof(velocityMsProvider));
        }

        /// <summary>
        /// Depth axes never call the velocity provider. On the time path it is called exactly once
        /// per call.
        /// </summary>
        public double ComputeAssumingCursorIsInWaterColumn(int sampleIndex)
        {
            // Branches on the axis's stored Domain rather than its Unit. A Time axis whose Unit is
            // M would have its meters converted as if they were seconds.
            if (_axis.Domain == SeismicZDomain.Depth)
            {
                // Depth cube: sample depth in meters, no velocity needed.
                return _axis.ZAtSample(sampleIndex, VerticalUnit.M);
            }

            // Time path: convert cursor sample to seconds, then to depth via the water velocity.
            var twtSeconds = _axis.ZAtSample(sampleIndex, VerticalUnit.S);
            // Read on every call, so a velocity changed elsewhere applies at once. The value is
            // passed on unchecked, so zero or negative speeds go straight to TwtToDepth.
            var velocityMs = _velocityMsProvider();
            return TimeDepthConverter.TwtToDepth(twtSeconds, velocityMs);
        }
    }
}
