// Stand-in for the Dorsavia licensing SDK's platform checks (Dorsavia.Core.System.Runtime.InteropServices
// IRuntimeInformation, RuntimeInformationWrapper).
namespace Dorsavia.Core.System.Runtime.InteropServices;

public interface IRuntimeInformation
{
    bool IsWindows();
    bool IsMacOs();
    bool IsLinux();
}

public class RuntimeInformationWrapper : IRuntimeInformation
{
    public bool IsWindows() => OperatingSystem.IsWindows();
    public bool IsMacOs() => OperatingSystem.IsMacOS();
    public bool IsLinux() => OperatingSystem.IsLinux();
}
