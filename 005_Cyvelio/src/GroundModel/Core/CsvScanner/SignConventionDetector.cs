using System.Collections.Generic;

namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// Detects sign convention in a set of Z/drill values. Survey convention
/// (positive down) is assumed when the majority of values are positive.
/// </summary>
public static class SignConventionDetector
{
    /// <summary>
    /// Returns true if the majority of values are positive (positive = down,
    /// survey convention). Returns false when the majority are negative.
    /// Empty input (or all zeros / ties) returns false.
    /// </summary>
    public static bool NeedsFlip(IEnumerable<double> zValues)
    {
        int positive = 0;
        int negative = 0;
        // NaN is neither greater nor less than zero, so it counts like zero.
        foreach (double v in zValues)
        {
            if (v > 0) positive++;
            else if (v < 0) negative++;
        }
        // A strict majority is required; for example, values 3, -1, -2, 0 give 1 positive against
        // 2 negative, so the result is false.
        return positive > negative;
    }
}
