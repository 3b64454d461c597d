/*
 * Builds a memory summary from total physical RAM, read with GlobalMemoryStatusEx, and a module
 * list from one Win32_PhysicalMemory query. The module read goes through PlatformDetector.Safe
 * with the issues collection and the key "memory.modules". A null result from it becomes an empty
 * list, so a summary is still returned when modules can't be read.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using EvraFen.Core.Model;
using Windows.Win32;
using Windows.Win32.System.SystemInformation;

namespace EvraFen.Hardware.Detection;

/// <summary>
/// RAM info: total from GlobalMemoryStatusEx and per-module data from the Win32_PhysicalMemory WMI query.
/// </summary>
internal static class MemoryDetector
{
    /// <summary>Total physical memory from GlobalMemoryStatusEx plus the installed modules.</summary>
    public static unsafe MemoryInfo Detect(ICollection<DetectionIssue> issues)
    {
        // GlobalMemoryStatusEx needs dwLength set to the structure size before the call.
        MEMORYSTATUSEX status = new() { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // If the call fails, total is 0 rather than an exception.
        ulong total = PInvoke.GlobalMemoryStatusEx(ref status) ? status.ullTotalPhys : 0;
        IReadOnlyList<MemoryModuleInfo> modules = PlatformDetector.Safe(issues, "memory.modules", ReadModules) ?? Array.Empty<MemoryModuleInfo>();
        return new MemoryInfo(total, modules);
    }

    /// <summary>
    /// Per-module info from Win32_PhysicalMemory; numeric properties of an unexpected type are left unset.
    /// </summary>
    private static IReadOnlyList<MemoryModuleInfo> ReadModules()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT DeviceLocator, BankLabel, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, Manufacturer, PartNumber FROM Win32_PhysicalMemory");
        var modules = new List<MemoryModuleInfo>();
        foreach (ManagementBaseObject obj in searcher.Get())
        {
            using (obj)
            {
                modules.Add(new MemoryModuleInfo
                {
                    Locator = (obj["DeviceLocator"] as string)?.Trim(),
                    Bank = (obj["BankLabel"] as string)?.Trim(),
                    CapacityBytes = obj["Capacity"] is ulong l ? (ulong)l : 0,
                    SpeedMts = obj["Speed"] is uint s ? (int)s : null,
                    ConfiguredSpeedMts = obj["ConfiguredClockSpeed"] is uint c ? (int)c : null,
                    SmbiosType = obj["SMBIOSMemoryType"] is uint t ? (int)t : null,
                    Manufacturer = (obj["Manufacturer"] as string)?.Trim(),
                    PartNumber = (obj["PartNumber"] as string)?.Trim(),
                });
            }
        }
        return modules;
    }
}
