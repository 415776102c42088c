namespace Cyvelio.GroundModel.Core.CsvScanner;

public static class DecimalSeparatorDetector
{
    /// <summary>
    /// Determines whether numeric-looking values in the sample should be parsed with '.'
    /// or ',' as the decimal separator. Counts, over the first
    /// <paramref name="rowsToSample"/> rows, how many fields parse as a number with '.'
    /// as the decimal separator vs. ',' and picks whichever wins. The whole file is
    /// assumed to use one convention; a mixed-convention file will misparse whichever
    /// minority it gets wrong.
    /// </summary>
    public static char Detect(
        IReadOnlyList<IReadOnlyList<string>> rows,
        char fallback = '.',
        int rowsToSample = 50)
    {
        int dotCount = 0, commaCount = 0;
        int sampled = 0;

        foreach (var row in rows)
        {
            // Counts rows, not fields; blank or short rows still use up the sample budget.
            if (sampled >= rowsToSample) break;
            sampled++;

            foreach (var field in row)
            {
                var trimmed = field?.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;
                // '.' is tried first, so a field can count for only one convention.
                if (LooksLikeDecimal(trimmed, '.')) dotCount++;
                else if (LooksLikeDecimal(trimmed, ',')) commaCount++;
            }
        }

        // Ties go to '.', e.g. 3 dot fields and 3 comma fields return '.'.
        if (commaCount > dotCount && commaCount > 0) return ',';
        if (dotCount > 0) return '.';
        // Reached only when no sampled field has a fractional part, e.g. an all-integer sample.
        return fallback;
    }

    /// <summary>
    /// Strict shape check: optional sign, one or more digits, exactly one occurrence of
    /// <paramref name="sep"/>, one or more digits. Any other character, including the
    /// separator of the other convention, rejects the value, so "1.234,56"-style grouped
    /// numbers are conservatively rejected entirely rather than guessed at.
    /// </summary>
    private static bool LooksLikeDecimal(string s, char sep)
    {
        int sepIndex = -1;
        int i = 0;
        // At most one leading sign; "+-1.5" rejects at the second sign.
        if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;

        for (; i < s.Length; i++)
        {
            char c = s[i];
            if (c is >= '0' and <= '9') continue;
            if (c == sep)
            {
                if (sepIndex >= 0) return false; // more than one separator
                sepIndex = i;
                continue;
            }
            return false; // any other character (letters, other punctuation, the OTHER separator)
        }

        // Integers like "42" are ambiguous between conventions, so they cast no vote.
        if (sepIndex < 0) return false; // pure integer, no decimal at all
        // Rejects ".5", "-.5" would reach the digit check, and "5." here; both sides then need
        // digits.
        if (sepIndex == 0 || sepIndex == s.Length - 1) return false; // nothing before or after

        // The characters on both sides of the separator must be digits.
        char afterSep = s[sepIndex + 1];
        char beforeSep = s[sepIndex - 1];
        return beforeSep is >= '0' and <= '9' && afterSep is >= '0' and <= '9';
    }
}
