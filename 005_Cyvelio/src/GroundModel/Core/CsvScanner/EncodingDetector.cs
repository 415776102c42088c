using System.Text;

namespace Cyvelio.GroundModel.Core.CsvScanner;

public static class EncodingDetector
{
    /// <summary>
    /// UTF-8 byte order mark; only this BOM is recognised, not UTF-16 ones.
    /// </summary>
    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];

    /// <summary>
    /// Must run before GetEncoding(1252) below, which otherwise throws on .NET Core.
    /// </summary>
    static EncodingDetector()
    {
        // Registers code pages (CP1252, etc.) with the .NET Core runtime so
        // Encoding.GetEncoding("windows-1252") / (1252) works.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Chooses UTF-8 vs the Windows-1252 fallback.
    /// 1) Explicit UTF-8 BOM -> UTF-8.
    /// 2) Otherwise, a strict UTF-8 decode of the bytes: if every byte sequence is valid
    ///    UTF-8 -> UTF-8; if an invalid sequence appears -> Windows-1252 fallback.
    /// ASCII-clean input decodes as valid UTF-8.
    /// </summary>
    public static Encoding Detect(ReadOnlySpan<byte> bytes)
    {
        // BOM short-circuits validation, so invalid bytes after a BOM still yield UTF-8.
        if (StartsWithBom(bytes))
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        try
        {
            // GetCharCount runs the full decode so an invalid byte sequence throws
            // DecoderFallbackException.
            _ = utf8.GetCharCount(bytes);
            // Returns the shared instance, which replaces rather than throws on bad bytes when
            // later used to decode.
            return Encoding.UTF8;
        }
        catch (DecoderFallbackException)
        {
            // Windows-1252 maps nearly every byte to a character, so it serves as the catch-all.
            return Encoding.GetEncoding(1252);
        }
    }

    private static bool StartsWithBom(ReadOnlySpan<byte> bytes)
        => bytes.Length >= 3
           && bytes[0] == Utf8Bom[0]
           && bytes[1] == Utf8Bom[1]
           && bytes[2] == Utf8Bom[2];
}
