/*
 * Chooses the hardware ID generator for the current operating system. It checks Windows, then
 * macOS, then Linux, and throws PlatformNotSupportedException when none match. A null
 * runtimeInformation is replaced by the real wrapper, and the same instance is passed to the
 * chosen generator, which repeats its own platform check.
 */
using Dorsavia.Core.System.Diagnostics;
using Dorsavia.Core.System.IO;
using Dorsavia.Core.System.Runtime.InteropServices;

namespace Dorsavia.Core.HardwareIdentification;

public static class HardwareIdGeneratorFactory
{
    public static IHardwareIdGenerator Create(IRuntimeInformation runtimeInformation)
    {
        runtimeInformation ??= new RuntimeInformationWrapper();
        if (runtimeInformation.IsWindows())
        {
            return new WindowsHardwareGenerator(new WindowsManagementInterfaceService(), runtimeInformation);
        }
        else if (runtimeInformation.IsMacOs())
        {
            return new MacOsHardwareIdGenerator(new ProcessWrapper(), runtimeInformation);
        }
        else if (runtimeInformation.IsLinux())
        {
            return new LinuxHardwareIdGenerator(new FileSystem(), runtimeInformation);
        }

        throw new PlatformNotSupportedException("Unknown platform");
    }
}
