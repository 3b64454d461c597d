/*
 * Reports installed physical memory: the total comes from the Win32 GlobalMemoryStatusEx call, and
 * a per-module list comes from the WMI Win32_PhysicalMemory class. The module read runs through
 * PlatformDetector.Safe under the key "memory.modules". If that yields null, an empty list is
 * used, so the returned MemoryInfo always carries a module list.
 */
using System.Management;
using System.Runtime.InteropServices;
using EvraFen.Core.Model;
using Windows.Win32;
using Windows.Win32.System.SystemInformation;

namespace EvraFen.Hardware.Detection;

internal static class MemoryDetector
{
    public static MemoryInfo Detect(ICollection<DetectionIssue> issues)
    {
        // dwLength must hold the struct size before the call; if the call fails, the total is
        // reported as 0 rather than throwing.
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        ulong total = PInvoke.GlobalMemoryStatusEx(ref status) ? status.ullTotalPhys : 0;

        var modules = PlatformDetector.Safe(issues, "memory.modules", ReadModules)
                      ?? Array.Empty<MemoryModuleInfo>();

        return new MemoryInfo(total, modules);
    }

    private static IReadOnlyList<MemoryModuleInfo> ReadModules()
    {
        using var s = new ManagementObjectSearcher(
            "SELECT DeviceLocator, BankLabel, Capacity, Speed, ConfiguredClockSpeed, " +
            "SMBIOSMemoryType, Manufacturer, PartNumber FROM Win32_PhysicalMemory");
        var modules = new List<MemoryModuleInfo>();
        foreach (ManagementBaseObject o in s.Get())
        {
            using (o)
            {
                // Each property is type-tested, so a missing or differently typed value gives a
                // null string, a capacity of 0, or a null speed or type instead of an exception.
                modules.Add(new MemoryModuleInfo
                {
                    Locator = (o["DeviceLocator"] as string)?.Trim(),
                    Bank = (o["BankLabel"] as string)?.Trim(),
                    CapacityBytes = o["Capacity"] is ulong c ? c : 0,
                    SpeedMts = o["Speed"] is uint sp ? (int)sp : null,
                    ConfiguredSpeedMts = o["ConfiguredClockSpeed"] is uint cs ? (int)cs : null,
                    SmbiosType = o["SMBIOSMemoryType"] is uint t ? (int)t : null,
                    Manufacturer = (o["Manufacturer"] as string)?.Trim(),
                    PartNumber = (o["PartNumber"] as string)?.Trim(),
                });
            }
        }
        return modules;
    }
}
