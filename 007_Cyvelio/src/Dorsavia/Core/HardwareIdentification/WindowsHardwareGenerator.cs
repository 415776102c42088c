/*
 * Builds the Windows hardware ID from three WMI values: the processor ID, the base board serial
 * and the boot drive serial. They are joined with '&' and hashed by HardwareIdHash. GetSystemData
 * does the platform check and the reads, while GenerateAsync only hashes its result.
 */
using Dorsavia.Core.System.Runtime.InteropServices;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.HardwareIdentification;

internal class WindowsHardwareGenerator : IHardwareIdGenerator
{
    private readonly IWindowsManagementInterfaceService _wmiService;
    private readonly IRuntimeInformation _runtimeInformation;

    public WindowsHardwareGenerator(IWindowsManagementInterfaceService wmiService, IRuntimeInformation runtimeInformation)
    {
        _wmiService = ThrowHelper.ThrowIfNull(wmiService);
        _runtimeInformation = runtimeInformation ?? new RuntimeInformationWrapper();
    }

    private string GetSystemData()
    {
        if (!_runtimeInformation.IsWindows())
        {
            throw new PlatformNotSupportedException($"{nameof(WindowsHardwareGenerator)} can only be used on Windows platforms");
        }

        string cpuId = _wmiService.ReadCpuId();
        string motherBoardSn = _wmiService.ReadBaseBoardSerialNumber();
        string bootDriveSn = _wmiService.ReadBootDriveSerialNumber();

        // Empty values keep their separators, so a missing board serial gives "cpu&&drive"; the
        // order of the three parts also fixes the hash.
        return $"{cpuId}&{motherBoardSn}&{bootDriveSn}";
    }

    public async Task<string> GenerateAsync()
    {
        return await HardwareIdHash.GenerateHashAsync(GetSystemData()).ConfigureAwait(false);
    }
}
