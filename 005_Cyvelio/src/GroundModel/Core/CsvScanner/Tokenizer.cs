namespace Cyvelio.GroundModel.Core.CsvScanner;

using System.Collections.Generic;
using System.Text;

/// <summary>
/// Quote and delimiter come from the options, so the same rules serve any single-character
/// separator and quote mark.
/// </summary>
public static class Tokenizer
{
    /// <summary>Splits one line into its fields, honouring the RFC 4180 quote rules.</summary>
    public static IReadOnlyList<string> Tokenize(string line, TokenizerOptions opts) =>
        TokenizeWithDiagnostics(line, opts).Tokens;

    /// <summary>
    /// Like <see cref="Tokenize"/> but also reports whether the line ended with an
    /// unclosed quote.
    /// </summary>
    public static TokenizeResult TokenizeWithDiagnostics(string line, TokenizerOptions opts)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (inQuotes)
            {
                if (c == opts.Quote)
                {
                    // Doubled quote inside a quoted field = an escaped literal quote.
                    if (i + 1 < line.Length && line[i + 1] == opts.Quote)
                    {
                        current.Append(opts.Quote);
                        i++;
                    }
                    else
                    {
                        // Closing a quote does not end the field; any text after it up to the next
                        // delimiter is appended to the same token.
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            else
            {
                // A quote after other characters in a field is kept as literal text, so 5"3 stays
                // one token.
                if (c == opts.Quote && current.Length == 0)
                {
                    // A quote only starts a quoted field at the start of one.
                    inQuotes = true;
                }
                else if (c == opts.Delimiter)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
        }

        // The last field is always added, so an empty line gives one empty token and "a," gives
        // two tokens.
        tokens.Add(current.ToString());
        // When a quote is never closed, everything after it, delimiters included, ends up in the
        // last token.
        return new TokenizeResult(tokens, Unbalanced: inQuotes);
    }
}
