/*
 * Queries every physical disk from the Storage Spaces WMI namespace and turns each into a
 * DiskHealth record. For each disk, Reliability fetches at most one associated reliability-counter
 * object, and Number and Large pull nullable values from it. A disk without a counter still gets a
 * record with its name, media kind, bus, size and health filled in. Raw codes are mapped through
 * switches, and unlisted values become Unknown or a null bus label.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using EvraFen.Core.Model;

namespace EvraFen.Hardware.Detection;

/// <summary>
/// Physical disks and their fault indicator via the Storage Spaces WMI namespace
/// (<c>root/Microsoft/Windows/Storage</c>).
/// <para>
/// <c>MSFT_StorageReliabilityCounter</c> carries temperature and wear where the firmware
/// reports them; absent associations (<c>COMException</c> on some driver stacks) leave
/// the counter members null rather than fail the disk.
/// </para>
/// </summary>
internal static class DiskHealthDetector
{
    private const string Scope = @"\\.\root\Microsoft\Windows\Storage";

    public static IReadOnlyList<DiskHealth> Detect()
    {
        using var searcher = new ManagementObjectSearcher(
            new ManagementScope(Scope), new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk"));

        var disks = new List<DiskHealth>();
        foreach (ManagementObject disk in searcher.Get())
        {
            // Disposes each WMI object once its values are copied into the record.
            using (disk)
            {
                var counter = Reliability(disk);
                // A missing or blank FriendlyName becomes "?". A null HealthStatus is read as 5,
                // which matches no case and lands on Unknown. A null MediaType or BusType is read
                // as 0, giving Unknown and a null bus label.
                disks.Add(new DiskHealth(
                    Name: (disk["FriendlyName"] as string)?.Trim() is { Length: > 0 } n ? n : "?",
                    Media: Convert.ToInt32(disk["MediaType"] ?? 0, CultureInfo.InvariantCulture) switch
                    {
                        3 => DiskMediaKind.Hdd,
                        4 => DiskMediaKind.Ssd,
                        _ => DiskMediaKind.Unknown,
                    },
                    Bus: Bus(Convert.ToInt32(disk["BusType"] ?? 0, CultureInfo.InvariantCulture)),
                    SizeBytes: Convert.ToUInt64(disk["Size"] ?? 0UL, CultureInfo.InvariantCulture),
                    Health: Convert.ToInt32(disk["HealthStatus"] ?? 5, CultureInfo.InvariantCulture) switch
                    {
                        0 => DiskHealthStatus.Healthy,
                        1 => DiskHealthStatus.Warning,
                        2 => DiskHealthStatus.Unhealthy,
                        _ => DiskHealthStatus.Unknown,
                    },
                    TemperatureC: Number(counter, "Temperature"),
                    Number(counter, "TemperatureMax"),
                    WearPercent: Number(counter, "Wear"),
                    PowerOnHours: Number(counter, "PowerOnHours"),
                    ReadErrors: Large(counter, "ReadErrorsTotal"),
                    WriteErrors: Large(counter, "WriteErrorsTotal")));
            }
        }
        return disks;
    }

    /// <summary>The <c>MSFT_PhysicalDisk.BusType</c> values that get a label.</summary>
    internal static string? Bus(int busType) => busType switch
    {
        1 => "SCSI",
        3 => "ATA",
        7 => "USB",
        8 => "RAID",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        17 => "NVMe",
        _ => null,
    };

    private static ManagementBaseObject? Reliability(ManagementObject disk)
    {
        try
        {
            // Returns on the first related counter, so a disk with several associated counters
            // reports only the first one, and an empty association falls through to null.
            foreach (ManagementBaseObject counter in disk.GetRelated("MSFT_StorageReliabilityCounter"))
                return counter;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            // Counters are unsupported on many consumer drives; no counter is the answer.
        }
        return null;
    }

    // A zero temperature means the sensor reports nothing; zero is a real value for the other counters.
    private static int? Number(ManagementBaseObject? counter, string name)
    {
        // A missing counter object and a null property both give null, which keeps "not reported"
        // apart from a real reading.
        if (counter?[name] is not { } value)
            return null;
        int n = Convert.ToInt32(value, CultureInfo.InvariantCulture);
        // Only the temperature names turn 0 into null. For example, Temperature 0 gives null,
        // while Wear 0 or PowerOnHours 0 stay 0.
        return n == 0 && name is "Temperature" or "TemperatureMax" ? null : n;
    }

    private static ulong? Large(ManagementBaseObject? counter, string name) =>
        counter?[name] is { } value
            ? Convert.ToUInt64(value, CultureInfo.InvariantCulture)
            : null;
}
