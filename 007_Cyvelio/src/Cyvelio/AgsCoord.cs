using System.Globalization;

namespace Cyvelio
{
    /// <summary>
    /// Small helpers around Title-case coord fields (NATE, NATN, LOCX, LOCY).
    /// </summary>
    public static class AgsCoord
    {
        /// <summary>True when <paramref name="value"/> parses as a double.</summary>
        public static bool IsParseable(string value)
        {
            // With NumberStyles.Any and the invariant culture, thousands separators, exponents and
            // currency signs are accepted; null or empty gives false.
            return double.TryParse(value,
                                   NumberStyles.Any,
                                   CultureInfo.InvariantCulture,
                                   out _);
        }

        /// <summary>
        /// True when the row carries a usable horizontal coord pair on either
        /// the UTM (NATE/NATN) or local-grid (LOCX/LOCY) side of the fallback
        /// chain - both columns of the chosen pair must parse.
        /// </summary>
        public static bool HasUsableXY(string nate, string natn, string locx, string locy)
        {
            // Both columns must come from the same pair; NATE with LOCY does not count.
            return (IsParseable(nate) && IsParseable(natn))
                || (IsParseable(locx) && IsParseable(locy));
        }
    }
}
