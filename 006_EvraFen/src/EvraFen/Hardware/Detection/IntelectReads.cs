/*
 * Reads firmware details, power state, whether the Recall optional feature is enabled, and
 * per-volume BypassIO support, with each read standing alone and sharing no state. The WMI reads
 * use only the first returned row. Power state comes from GetSystemPowerStatus. For BypassIO, each
 * path is reduced to its volume root and a file under that path is opened for attribute access
 * only. That file is then sent a FSCTL_MANAGE_BYPASS_IO query, which reports either support or a
 * failing driver and reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Management;
using EvraFen.Core.Model;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Ioctl;
using Windows.Win32.System.Power;

namespace EvraFen.Hardware.Detection;

/// <summary>
/// Firmware, power, optional-feature and BypassIO reads through WMI and Win32.
/// </summary>
internal static class IntelectReads
{
    public static BiosInfo? ReadBios()
    {
        using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
        // Only the first instance is used, because the return inside the loop exits after it; with
        // no instance the method returns null.
        foreach (ManagementBaseObject obj in searcher.Get())
        {
            using (obj)
            {
                // ReleaseDate is a CIM datetime string.
                string? raw = obj["ReleaseDate"] as string;
                // A null or empty date gives a null release date instead of a conversion error.
                DateTimeOffset? releaseDate = string.IsNullOrEmpty(raw)
                    ? null
                    : new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(raw));
                return new BiosInfo(obj["Manufacturer"] as string, obj["SMBIOSBIOSVersion"] as string, releaseDate);
            }
        }
        return null;
    }

    public static PowerStatusInfo? ReadPowerStatus()
    {
        if (!PInvoke.GetSystemPowerStatus(out SYSTEM_POWER_STATUS status)) return null;
        // ACLineStatus 1 means online and 0 offline; any other value, such as 255 for unknown,
        // maps to null.
        bool? onAc = status.ACLineStatus switch
        {
            1 => true,
            0 => false,
            _ => null,
        };
        // SystemStatusFlag 1 means battery saver is on; every other value reads as off.
        return new PowerStatusInfo(onAc, status.SystemStatusFlag == 1);
    }

    public static bool? ReadRecallInstalled(int build)
    {
        // Builds below 26100 report false without querying WMI.
        if (build < 26100) return false;
        using var searcher = new ManagementObjectSearcher("SELECT InstallState FROM Win32_OptionalFeature WHERE Name = 'Recall'");
        foreach (ManagementBaseObject obj in searcher.Get())
        {
            using (obj)
            {
                // A row whose InstallState is not a uint, or is any value but 1, reads as not
                // enabled.
                return obj["InstallState"] is uint state && state == 1; // 1 = enabled
            }
        }
        return false; // feature not present at all on this edition/build
    }

    /// <summary>
    /// Per-volume BypassIO support, queried once per distinct volume root through the first file found at
    /// each path. Empty before build 22000.
    /// </summary>
    public static IReadOnlyList<BypassIoInfo> ReadBypassIo(int build, IEnumerable<string> paths)
    {
        if (build < 22000) return System.Array.Empty<BypassIoInfo>();
        var results = new List<BypassIoInfo>();
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths)
        {
            string? root = Path.GetPathRoot(path);
            // Roots compare case-insensitively: for "C:\Games" then "c:\Data", the first adds
            // "C:\" and the second is skipped. A root is claimed even if no file or result
            // follows, so later paths on that volume are never tried. Relative paths yield an
            // empty root and are skipped.
            if (string.IsNullOrEmpty(root) || !roots.Add(root)) continue;
            string? file = FirstFile(path);
            if (file is null) continue;
            // The result records the caller's path, not the probed file.
            BypassIoInfo? info = Query(path, file);
            if (info is not null) results.Add(info);
        }
        return results;
    }

    /// <summary>
    /// Only the top level of a folder is searched, so an empty folder or a missing path gives null
    /// and its volume is left out.
    /// </summary>
    private static string? FirstFile(string folder)
    {
        try
        {
            // The path may name a file rather than a folder.
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder).FirstOrDefault()
                : File.Exists(folder) ? folder : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static unsafe BypassIoInfo? Query(string path, string file)
    {
        using SafeFileHandle handle = PInvoke.CreateFile(
            file,
            (uint)FILE_ACCESS_FLAGS.FILE_READ_ATTRIBUTES,
            FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE | FILE_SHARE_MODE.FILE_SHARE_DELETE,
            null,
            FILE_CREATION_DISPOSITION.OPEN_EXISTING,
            FILE_FLAGS_AND_ATTRIBUTES.FILE_FLAG_NO_BUFFERING,
            null);
        if (handle.IsInvalid) return null;

        var input = new FS_BPIO_INPUT { Operation = FS_BPIO_OPERATIONS.FS_BPIO_OP_QUERY };
        FS_BPIO_OUTPUT output = default;
        uint returned;
        // The using declaration keeps the SafeHandle open until the method returns, so the raw
        // handle passed here stays valid for the whole call.
        bool ok = PInvoke.DeviceIoControl(new Windows.Win32.Foundation.HANDLE(handle.DangerousGetHandle()), 590920u /* FSCTL_MANAGE_BYPASS_IO */,
            &input, (uint)sizeof(FS_BPIO_INPUT), &output, (uint)sizeof(FS_BPIO_OUTPUT), &returned, null);
        // A failed control call yields null, and ReadBypassIo then drops this volume.
        if (!ok) return null;

        // OpStatus 0 = success: the file's volume supports BypassIO.
        FS_BPIO_RESULTS r = output.Query;
        if (r.OpStatus == 0) return new BypassIoInfo(path, true, null, null);
        // Math.Min guards any out-of-range length value.
        string driver = r.FailingDriverName.AsReadOnlySpan()[..Math.Min((int)r.FailingDriverNameLen, r.FailingDriverName.Length)].ToString();
        string reason = r.FailureReason.AsReadOnlySpan()[..Math.Min((int)r.FailureReasonLen, r.FailureReason.Length)].ToString();
        return new BypassIoInfo(path, false, driver.Length == 0 ? null : driver, reason.Length == 0 ? null : reason);
    }
}
