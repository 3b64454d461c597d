/*
 * Describes the system drive: its root, its size and free space, the media and bus kind of the
 * physical disk under it, and whether TRIM is on. Disk kind is resolved per drive letter in two
 * WMI steps: partition to disk number, then disk number to physical disk. The result is kept in a
 * dictionary captured by a local function. Detect also returns mediaOfPath, a delegate sharing
 * that cache, so later lookups on the same letter reuse earlier results. Each read goes through
 * PlatformDetector.Safe under its own issue key.
 */
using System.Management;
using EvraFen.Core.Model;
using Microsoft.Win32;

namespace EvraFen.Hardware.Detection;

internal static class StorageDetector
{
    public static StorageInfo Detect(ICollection<DetectionIssue> issues, out Func<string, DiskMediaKind> mediaOfPath)
    {
        // Falls back to C:\ if no root can be taken from the system directory.
        string systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        var systemDrive = new DriveInfo(systemRoot);

        // Partition -> physical disk resolution is cached per drive letter.
        var cache = new Dictionary<char, DiskKind>();
        DiskKind DiskKindFor(char letter)
        {
            if (!cache.TryGetValue(letter, out DiskKind kind))
            {
                // Whatever comes back, including Unknown, is stored, so each letter is queried at
                // most once.
                kind = PlatformDetector.Safe(issues, $"storage.{letter}", () => ReadDiskKind(letter));
                cache[letter] = kind;
            }
            return kind;
        }

        // Only paths of the form "X:..." are resolved. For example, "d:\games" looks up D, while a
        // UNC path gives Unknown without touching the cache.
        mediaOfPath = path =>
            path.Length >= 2 && path[1] == ':' ? DiskKindFor(char.ToUpperInvariant(path[0])).Media : DiskMediaKind.Unknown;

        DiskKind systemKind = DiskKindFor(char.ToUpperInvariant(systemRoot[0]));

        return new StorageInfo
        {
            SystemDrive = systemRoot,
            TotalBytes = (ulong)systemDrive.TotalSize,
            FreeBytes = (ulong)systemDrive.AvailableFreeSpace,
            SystemDiskMedia = systemKind.Media,
            SystemDiskBus = systemKind.Bus,
            TrimEnabled = PlatformDetector.Safe(issues, "storage.trim", ReadTrimEnabled),
        };
    }

    private readonly record struct DiskKind(DiskMediaKind Media, string? Bus);

    /// <summary>
    /// Correlates a drive letter to its physical disk via the Windows Storage WMI provider,
    /// then reads the disk's media and bus type.
    /// </summary>
    private static DiskKind ReadDiskKind(char driveLetter)
    {
        // Only an ASCII letter is ever interpolated into the WQL queries below; anything else
        // returns Unknown at once.
        if (!char.IsAsciiLetter(driveLetter)) return new DiskKind(DiskMediaKind.Unknown, null);

        var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");

        uint? diskNumber = null;
        using (var s = new ManagementObjectSearcher(scope,
                   new ObjectQuery($"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{driveLetter}'")))
        foreach (ManagementBaseObject o in s.Get())
        {
            using (o)
            {
                // If several partitions match, the disk number of the last one is kept.
                diskNumber = o["DiskNumber"] as uint?;
            }
        }
        if (diskNumber is null) return new DiskKind(DiskMediaKind.Unknown, null);

        using var disks = new ManagementObjectSearcher(scope,
            new ObjectQuery($"SELECT MediaType, BusType FROM MSFT_PhysicalDisk WHERE DeviceId = '{diskNumber}'"));
        foreach (ManagementBaseObject o in disks.Get())
        using (o)
        {
            int media = Convert.ToInt32(o["MediaType"], System.Globalization.CultureInfo.InvariantCulture);
            DiskMediaKind kind = media switch
            {
                3 /* HDD */ => DiskMediaKind.Hdd,
                4 /* SSD */ or 5 /* SCM */ => DiskMediaKind.Ssd,
                _ => DiskMediaKind.Unknown,
            };

            int bus = Convert.ToInt32(o["BusType"], System.Globalization.CultureInfo.InvariantCulture);
            string? busName = bus switch
            {
                7 => "USB",
                11 => "SATA",
                17 => "NVMe",
                _ => null,
            };
            // Only the first matching physical disk is used; if none matches, the method falls
            // through to Unknown.
            return new(kind, busName);
        }
        return new DiskKind(DiskMediaKind.Unknown, null);
    }

    /// <summary>
    /// Inverted value: 0 means TRIM on.
    /// </summary>
    private static bool? ReadTrimEnabled()
    {
        using RegistryKey? root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem");
        object? value = key?.GetValue("DisableDeleteNotification");
        // The stored flag is inverted, so 0 gives true and 1 gives false; a missing key or a
        // non-integer value gives null.
        return value is int i ? i == 0 : null;
    }
}
