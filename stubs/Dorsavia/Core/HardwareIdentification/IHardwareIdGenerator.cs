// Stand-in for the Dorsavia licensing SDK's hardware id contracts (Dorsavia.Core.HardwareIdentification
// IHardwareIdGenerator, IWindowsManagementInterfaceService), implemented by the generators in
// 007_Cyvelio/src/Dorsavia/Core/HardwareIdentification.
namespace Dorsavia.Core.HardwareIdentification;

public interface IHardwareIdGenerator
{
    /// <summary>
    /// A stable, hashed identifier of this device.
    /// </summary>
    Task<string> GenerateAsync();
}

internal interface IWindowsManagementInterfaceService
{
    string ReadCpuId();
    string ReadBaseBoardSerialNumber();
    string ReadBootDriveSerialNumber();
}
