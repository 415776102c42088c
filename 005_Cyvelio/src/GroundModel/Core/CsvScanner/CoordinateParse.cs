using System.Globalization;

namespace Cyvelio.GroundModel.Core.CsvScanner;

public static class CoordinateParse
{
    /// <summary>
    /// Parses a value that may use a non-'.' decimal separator (e.g. "60,123456" when
    /// decimalSeparator is ','). Returns false if it isn't a double after
    /// normalization.
    /// </summary>
    public static bool TryParseDouble(string raw, char decimalSeparator, out double value)
    {
        string normalized = raw.Trim();
        // Every occurrence is replaced, so "1,234,5" with ',' becomes "1.234.5" and fails to
        // parse.
        if (decimalSeparator != '.')
            normalized = normalized.Replace(decimalSeparator, '.');
        // NumberStyles.Float allows exponents but no thousands separators, so grouped values
        // return false.
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
