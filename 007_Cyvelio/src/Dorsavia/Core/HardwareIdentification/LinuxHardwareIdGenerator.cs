/*
 * Produces the Linux hardware ID by reading /etc/machine-id and hashing its text through
 * HardwareIdHash. The platform check runs before any file access. The four listed file-access
 * failures are rethrown as PlatformNotSupportedException, with the original kept as the inner
 * exception.
 */
using System.IO;
using System.Security;
using Dorsavia.Core.System.IO;
using Dorsavia.Core.System.Runtime.InteropServices;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.HardwareIdentification;

internal class LinuxHardwareIdGenerator : IHardwareIdGenerator
{
    private readonly IFileSystem _fileSystem;
    private readonly IRuntimeInformation _runtimeInformation;

    public LinuxHardwareIdGenerator(IFileSystem fileSystem, IRuntimeInformation runtimeInformation)
    {
        _fileSystem = ThrowHelper.ThrowIfNull(fileSystem);
        _runtimeInformation = runtimeInformation ?? new RuntimeInformationWrapper();
    }

    public async Task<string> GenerateAsync()
    {
        if (!_runtimeInformation.IsLinux())
        {
            throw new PlatformNotSupportedException($"{nameof(LinuxHardwareIdGenerator)} can only be used on Linux platforms");
        }

        try
        {
            // The text is hashed exactly as read, so any trailing newline is part of the input;
            // trimming it here would change the resulting ID for the same machine.
            var machineId = await _fileSystem.ReadAllTextAsync("/etc/machine-id").ConfigureAwait(false);
            return await HardwareIdHash.GenerateHashAsync(machineId).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException or SecurityException or UnauthorizedAccessException)
        {
            throw new PlatformNotSupportedException($"'/etc/machine-id' could not be read. Please include details of Linux distribution name, version and kernel version in support request.", ex);
        }
    }
}
