/*
 * Reads hardware identifiers through WMI queries, and each method first confirms the process runs
 * on Windows. Every query loops over all returned rows and keeps the value from the last one. When
 * no row comes back, the method returns an empty string.
 */
using System.Runtime.InteropServices;
using System.Management;

namespace Dorsavia.Core.HardwareIdentification;

internal class WindowsManagementInterfaceService : IWindowsManagementInterfaceService
{
    public string ReadCpuId()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new PlatformNotSupportedException($"Reading system details via WMI is only supported on Windows platforms");
        }

        var cpuInfo = "";
        using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
        {
            var management = managementObjectSearcher.Get();
            foreach (var item in management)
            {
                // The cast expects ProcessorId to be a string or null; a null value is returned as
                // null, not as the empty default.
                cpuInfo = (string)item["ProcessorId"];
            }

            return cpuInfo;
        }
    }

    public string ReadBaseBoardSerialNumber()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new PlatformNotSupportedException($"Reading system details via WMI is only supported on Windows platforms");
        }

        var motherBoard = "";

        using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
        {

            var management = managementObjectSearcher.Get();
            foreach (var item in management)
            {
                motherBoard = (string)item["SerialNumber"];
            }

            return motherBoard;
        }
    }

    public string ReadBootDriveSerialNumber()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new PlatformNotSupportedException($"Reading system details via WMI is only supported on Windows platforms");
        }

        // Stays 0 when no boot partition row is found, so the second query then filters
        // Win32_DiskDrive on index 0.
        UInt32 physicalDriveIndex = 0;
        using (var managementObjectSearcher = new ManagementObjectSearcher("Select Index from Win32_DiskPartition where BootPartition = 'TRUE'"))
        {
            var management = managementObjectSearcher.Get();
            foreach (var item in management)
            {
                // Index is read from the Win32_DiskPartition row and unboxed as UInt32; if several
                // boot partitions match, the last one's Index is used.
                physicalDriveIndex = (UInt32)item["Index"];
            }
        }

        // The second query depends on the first: the index chosen above is inserted into the WHERE
        // clause as a quoted literal.
        using (var managementObjectSearcher = new ManagementObjectSearcher($"Select SerialNumber from Win32_DiskDrive where index = '{physicalDriveIndex}'"))
        {
            var management = managementObjectSearcher.Get();
            var bootDriveId = "";
            foreach (var item in management)
            {
                bootDriveId = (string)item["SerialNumber"];
            }

            return bootDriveId;
        }
    }
}
