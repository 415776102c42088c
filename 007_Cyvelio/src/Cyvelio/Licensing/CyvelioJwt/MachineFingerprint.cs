using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Cyvelio.Licensing.CyvelioJwt;

/// <summary>
/// Provides a stable, anonymized hardware fingerprint for node-locked license activation.
/// Returns the same value across restarts but changes on reimage.
/// </summary>
public static class MachineFingerprint
{
    private const string PlatformWindows = "win";
    private const string PlatformLinux = "linux";
    private const string PlatformMacOS = "macos";

    /// <summary>
    /// Returns a platform-prefixed, anonymized machine identifier (e.g. "win:a1b2c3d4e5f6a7b8").
    /// Returns null if the fingerprint cannot be determined.
    /// </summary>
    public static string? GetMachineId()
    {
        var (platform, rawId) = GetPlatformRawId();
        // An empty value is treated the same as null, so an empty string is never hashed into an
        // identifier.
        if (string.IsNullOrEmpty(rawId))
        {
            return null;
        }

        var hash = ComputeHash(rawId);
        return $"{platform}:{hash}";
    }

    /// <summary>
    /// The platform prefix is always "win".
    /// </summary>
    private static (string Platform, string? RawId) GetPlatformRawId()
        => (PlatformWindows, GetWindowsMachineGuid());

    #region Windows, Linux, and macOS
    /// <summary>
    /// Retrieves the Windows MachineGuid from the registry. This GUID is generated during
    /// OS installation and remains stable across reboots. In enterprise/virtualized environments,
    /// it may be cloned from a template image and should be combined with a secondary hardware
    /// identifier (e.g., SMBIOS system UUID) for stronger uniqueness.
    /// </summary>
    private static string? GetWindowsMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography", writable: false);
            // A missing key or a value that is not a string gives null rather than an exception.
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            // Any failure, including registry access that is unavailable on the current OS,
            // becomes null so callers see "no fingerprint" instead of an exception.
            return null;
        }
    }

    /// <summary>
    /// Retrieves the Linux machine ID. Not yet implemented.
    /// </summary>
    private static string? GetLinuxMachineId()
    {
        throw new PlatformNotSupportedException(
            "Linux machine ID retrieval is not yet implemented. " +
            "See comments in MachineFingerprint.cs for implementation guidance.");
    }
    /// <summary>
    /// Retrieves the macOS hardware UUID. Not yet implemented.
    /// </summary>
    private static string? GetMacOSMachineId()
    {
        throw new PlatformNotSupportedException(
            "macOS machine ID retrieval is not yet implemented. " +
            "See comments in MachineFingerprint.cs for implementation guidance.");
    }
    #endregion

    /// <summary>
    /// SHA256-hashes the raw machine identifier and returns the first 8 bytes as a hex string.
    /// 16 hex characters provides sufficient uniqueness while keeping the value compact for JWT claims.
    /// </summary>
    private static string ComputeHash(string input)
    {
        // The hash covers the exact UTF-8 bytes of the registry string, so any change in casing or
        // spacing of the GUID yields a different identifier.
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Keeps only the first 8 of the 32 hash bytes, giving 16 uppercase hex characters, so a
        // result looks like "win:" followed by 16 characters such as "A1B2C3D4E5F6A7B8".
        return Convert.ToHexString(hashBytes, 0, 8);
    }
}
