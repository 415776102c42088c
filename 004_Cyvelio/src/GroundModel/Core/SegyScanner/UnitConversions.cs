using System;

namespace Cyvelio.GroundModel.Core.SegyScanner
{
    /// <summary>
    /// Converts values between <see cref="VerticalUnit"/> values by going through the
    /// canonical base unit (meters for depth, seconds for time).
    ///
    /// Reference table (1 derived unit = N base units):
    /// <code>
    ///   M      = 1.0          (base unit)
    ///   CM     = 0.01         (1 cm = 0.01 m)
    ///   MM     = 0.001        (1 mm = 0.001 m)
    ///   S      = 1.0          (base unit)
    ///   MS     = 0.001        (1 ms = 0.001 s)
    ///   US     = 1e-6         (1 µs = 1e-6 s)
    ///   NS     = 1e-9         (1 ns = 1e-9 s)
    ///   PS     = 1e-12        (1 ps = 1e-12 s)
    /// </code>
    ///
    /// Linear conversion only, a constant scale. The
    /// time→depth conversion goes through the velocity, which requires a domain switch
    /// (see <see cref="TimeDepthConverter"/>), not a unit-only conversion.
    /// </summary>
    public static class UnitConversions
    {
        /// <summary>Convert a single number between two <see cref="VerticalUnit"/> values.
        /// Both units must be in the same domain (time→time or depth→depth); cross-domain
        /// conversions need a velocity, see <see cref="TimeDepthConverter"/>.</summary>
        public static double ConvertFromTo(double value, VerticalUnit from, VerticalUnit to)
        {
            // Both units pass through the base unit, e.g. 250 MS → 0.25 s → 250000 US. The domain
            // is not checked: MS to M treats 1 s as 1 m, so 250 ms gives 0.25.
            return FromBase(ToBase(value, from), to);
        }

        /// <summary>Convert an array element-wise. Preserves NaN.</summary>
        public static double[] ConvertFromTo(double[] values, VerticalUnit from, VerticalUnit to)
        {
            // Returns a new array and leaves the input unchanged. NaN stays NaN, because scaling
            // keeps it.
            var result = new double[values.Length];
            for (var i = 0; i < values.Length; i++)
                result[i] = ConvertFromTo(values[i], from, to);
            return result;
        }

        /// <summary>
        /// Lower a value to its canonical base unit (meters for depth,
        /// seconds for time).
        /// </summary>
        public static double ToBase(double value, VerticalUnit from)
        {
            // Each case divides by how many of that unit make one base unit, e.g. 1500 MM / 1e3 =
            // 1.5 m. Any value other than the eight listed units throws
            // ArgumentOutOfRangeException.
            return from switch
            {
                VerticalUnit.S => value,
                VerticalUnit.MS => value / 1e3,
                VerticalUnit.US => value / 1e6,
                VerticalUnit.NS => value / 1e9,
                VerticalUnit.PS => value / 1e12,

                VerticalUnit.M => value,
                VerticalUnit.CM => value / 1e2,
                VerticalUnit.MM => value / 1e3,

                _ => throw new ArgumentOutOfRangeException(nameof(from), from, null)
            };
        }

        /// <summary>Inverse of <see cref="ToBase"/>: raise a value from its canonical base
        /// unit into the target unit.</summary>
        public static double FromBase(double baseValue, VerticalUnit to)
        {
            // Must mirror ToBase case for case. A unit added to only one of the two switches makes
            // round trips throw.
            return to switch
            {
                VerticalUnit.S => baseValue,
                VerticalUnit.MS => baseValue * 1e3,
                VerticalUnit.US => baseValue * 1e6,
                VerticalUnit.NS => baseValue * 1e9,
                VerticalUnit.PS => baseValue * 1e12,

                VerticalUnit.M => baseValue,
                VerticalUnit.CM => baseValue * 1e2,
                VerticalUnit.MM => baseValue * 1e3,

                _ => throw new ArgumentOutOfRangeException(nameof(to), to, null)
            };
        }
    }
}
