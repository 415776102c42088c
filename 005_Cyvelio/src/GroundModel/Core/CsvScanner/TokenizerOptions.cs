namespace Cyvelio.GroundModel.Core.CsvScanner;

public sealed record TokenizerOptions
{
    public char Delimiter { get; }

    public char Quote { get; }

    public char Decimal { get; }

    public TokenizerOptions(char delimiter, char quote, char decimalSeparator)
    {
        // With equal characters, "1,5" could be one number or two fields, so construction throws
        // instead.
        if (delimiter == decimalSeparator)
            throw new ArgumentException("Decimal separator must differ from the delimiter.");
        Delimiter = delimiter;
        Quote = quote;
        Decimal = decimalSeparator;
    }
}
