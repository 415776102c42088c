/*
 * Hashes a string's UTF-8 bytes with SHA-256 and returns the digest as unpadded base64url: the
 * 32-byte digest gives 44 base64 characters, and 43 once the single '=' is trimmed.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dorsavia.Core.HardwareIdentification;

internal static class HardwareIdHash
{
    internal static async Task<string> GenerateHashAsync(string data)
    {
        var bytes = Encoding.UTF8.GetBytes(data);

        using var stream = new MemoryStream(bytes);
        var rawHash = await SHA256.HashDataAsync(stream, CancellationToken.None).ConfigureAwait(false);

        var encodedHash = Convert.ToBase64String(rawHash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return encodedHash;
    }
}
