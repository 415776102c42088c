using System;

namespace Cyvelio.GroundModel.Core.SegyScanner
{
    /// <summary>
    /// Computes water-column depth in meters from a given physical Z axis and velocity.
    /// </summary>
    public sealed class WaterColumnDepthCalculator
    {
        /// <summary>
        /// Z geometry and domain come from the axis; depth axes need no velocity.
        /// </summary>
        private readonly VerticalAxis _axis;
        private readonly Func<double> _velocityMsProvider;

        /// <param name="axis">Source of all Z geometry.</param>
        /// <param name="velocityMsProvider">
        /// Called at compute time to obtain the velocity used for time-to-depth conversion.
        /// </param>
        public WaterColumnDepthCalculator(VerticalAxis axis, Func<double> velocityMsProvider)
        {
            _axis = axis;
            _velocityMsProvider = velocityMsProvider
                ?? throw new ArgumentNullException(nameof(velocityMsProvider));
        }

        /// <summary>
        /// Returns water-column depth in meters, assuming
        /// <paramref name="sampleIndex"/> is in the water column.
        /// </summary>
        public double ComputeAssumingCursorIsInWaterColumn(int sampleIndex)
        {
            if (_axis.Domain == SeismicZDomain.Depth)
                return _axis.ZAtSample(sampleIndex, VerticalUnit.M);

            double twt_s = _axis.ZAtSample(sampleIndex, VerticalUnit.S);
            // The provider is called on every compute, so a changed velocity is picked up without
            // rebuilding the calculator.
            double v_ms  = _velocityMsProvider();
            return TimeDepthConverter.TwtToDepth(twt_s, v_ms);
        }
    }
}
