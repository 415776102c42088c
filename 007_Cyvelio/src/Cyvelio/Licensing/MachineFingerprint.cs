using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace Cyvelio.Licensing
{
    /// <summary>
    /// Generates machine-specific fingerprint for license binding on Windows.
    /// </summary>
    internal static class MachineFingerprint
    {
        private const string PlatformWindows = "win";

        /// <summary>
        /// Gets a machine-specific identifier for license binding.
        /// Windows only.
        /// </summary>
        /// <returns>Platform-prefixed identifier like "win:a1b2c3d4e5f6", or null if unable to generate.</returns>
        public static string? GetMachineId()
        {
            // Reads only from the Windows registry; any failure gives null, and GetMachineId
            // returns null.
            string? rawDeviceId = GetWindowsMachineGuid();

            if (string.IsNullOrEmpty(rawDeviceId))
                return null;

            // Hash the device ID
            string hashedId = ComputeHash(rawDeviceId);

            // Example: win:0123456789ABCDEF, the prefix followed by 16 uppercase hex characters.
            return $"{PlatformWindows}:{hashedId}";
        }

        /// <summary>
        /// Gets the Windows MachineGuid from the registry.
        /// </summary>
        /// <returns>The MachineGuid, or null if unavailable.</returns>
        private static string? GetWindowsMachineGuid()
        {
            try
            {
                // On a 32-bit process under 64-bit Windows this opens the redirected registry
                // view.
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key != null)
                {
                    if (key.GetValue("MachineGuid") is string machineGuid)
                    {
                        return machineGuid;
                    }
                }
            }
            catch
            {
                // Fall through to return null
            }

            return null;
        }

        /// <summary>
        /// Computes a SHA-256 hash of the input.
        /// </summary>
        /// <param name="input">The string to hash.</param>
        /// <returns>Hex-encoded first 16 characters of SHA-256 hash.</returns>
        private static string ComputeHash(string input)
        {
            byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            // Convert.ToHexString gives uppercase, 64 characters for a SHA-256 hash; only the
            // first 16 are kept.
            string hashHex = Convert.ToHexString(bytes);
            // Take first 16 hex characters (8 bytes)
            return hashHex[..16];
        }
    }
}
