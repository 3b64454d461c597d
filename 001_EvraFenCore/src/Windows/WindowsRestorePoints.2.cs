/*
 * Queries and creates System Restore points through WMI in the root\default namespace. Latest
 * scans the restore points for the highest sequence number and reports separately whether the
 * query itself succeeded. Create invokes CreateRestorePoint and maps its return status to
 * requested, disabled or failed, with a detail string on failure. Expected WMI, COM, access and
 * conversion failures are caught and turned into these results rather than thrown.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Windows;

public sealed class WindowsRestorePoints : IRestorePoints
{
    private const string Scope = @"\\.\root\default";

    // MODIFY_SETTINGS restore point type, opened as BEGIN_SYSTEM_CHANGE.
    private const uint ModifySettings = 12;
    private const uint BeginSystemChange = 100;

    // ERROR_SERVICE_DISABLED: System Restore is turned off.
    private const uint ErrorServiceDisabled = 1058;

    public RestorePointQuery Latest()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope, "SELECT SequenceNumber, CreationTime, Description FROM SystemRestore");
            RestorePointInfo? latest = null;
            // This starts at zero and the comparison skips only lower numbers, so a point with
            // sequence 0 is still taken and an equal sequence replaces the earlier one. For
            // example, sequences 5, 3, 9 leave 9.
            var newest = 0u;

            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                using (item)
                {
                    // Items without a uint sequence or a string creation time are skipped rather
                    // than failing the whole scan.
                    if (item["SequenceNumber"] is not uint sequence || item["CreationTime"] is not string creationTime || sequence < newest)
                    {
                        continue;
                    }

                    newest = sequence;
                    latest = new RestorePointInfo(
                        new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(creationTime)),
                        item["Description"] as string ?? string.Empty);
                }
            }

            return new RestorePointQuery(true, latest);
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            // A failed query must not come out as "there are none".
            return new RestorePointQuery(false, null);
        }
    }

    public RestorePointOutcome Create(string description, out string? detail)
    {
        detail = null;

        try
        {
            using var scope = new ManagementClass(new ManagementScope(Scope), new ManagementPath("SystemRestore"), null);
            object? result = scope.InvokeMethod("CreateRestorePoint", [description, ModifySettings, BeginSystemChange]);
            // The return value is used directly when boxed as uint and otherwise converted. A
            // value that cannot be converted throws one of the exceptions caught below.
            uint status = result as uint? ?? Convert.ToUInt32(result, CultureInfo.InvariantCulture);

            // 0 only means the request was accepted, so it is reported as requested.
            if (status == 0)
            {
                return RestorePointOutcome.Requested;
            }

            detail = $"0x{status:X8}";
            // Only the low 16 bits are compared, so a wrapped code such as 0x80070422 masks to
            // 0x0422, which is 1058, and reads as disabled.
            return (status & 0xFFFF) == ErrorServiceDisabled
                ? RestorePointOutcome.Disabled
                : RestorePointOutcome.Failed;
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or InvalidCastException or FormatException)
        {
            detail = ex.Message;
            return RestorePointOutcome.Failed;
        }
    }
}
