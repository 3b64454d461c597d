/*
 * Reads the newest restore point and requests a new one through WMI's SystemRestore class in
 * root\default. Latest scans every point, keeps the highest sequence number that has a
 * CreationTime, and reports unavailable only when the WMI query itself throws one of the caught
 * exceptions. Create calls CreateRestorePoint with the given description and fixed type codes and
 * turns its numeric return into Requested, Disabled or Failed with a hex detail.
 */
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Windows;

/// <summary>Both the query and the request go through WMI's SystemRestore class in the default scope. The
/// request is best-effort. A failure's detail is the returned code, not any text Windows wrote in another
/// language; a query that cannot reach WMI is reported as unavailable, which is not the same as
/// none.</summary>
public sealed class WindowsRestorePoints : IRestorePoints
{
    private const string Scope = @"\\.\root\default";
    private const uint ModifySettings = 12;   // MODIFY_SETTINGS
    /// <summary>
    /// Event type for the third argument, the begin-system-change code.
    /// </summary>
    private const uint BeginSystemChange = 100;
    // ERROR_SERVICE_DISABLED, masked from the CreateRestorePoint return. The value is the same in the
    // documentation and in every locale Windows ships, which is why the detail is the code and not the text.
    private const uint ErrorServiceDisabled = 1058;

    public RestorePointQuery Latest()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope, "SELECT SequenceNumber, CreationTime, Description FROM SystemRestore");
            RestorePointInfo? latest = null;
            // Starts at 0 so the first valid point is kept; a later point with an equal sequence
            // replaces it, because only smaller ones are skipped.
            uint latestSequence = 0;
            foreach (ManagementObject point in searcher.Get().Cast<ManagementObject>())
            {
                using (point)
                {
                    // Skips points without a uint sequence or a string CreationTime, and lower
                    // sequences: points 5, 9 and 7 leave 9.
                    if (point["SequenceNumber"] is not uint sequence || point["CreationTime"] is not string creation || sequence < latestSequence)
                        continue;
                    latestSequence = sequence;
                    // CreationTime is a WMI datetime string converted to local time; a missing
                    // description becomes empty.
                    latest = new RestorePointInfo(new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(creation)), point["Description"] as string ?? string.Empty);
                }
            }
            // Available with a null point means WMI answered but holds no usable point.
            return new RestorePointQuery(true, latest);
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            // ArgumentOutOfRangeException is caught with the WMI errors, so a bad date also
            // reports unavailable.
            return new RestorePointQuery(false, null);
        }
    }

    public RestorePointOutcome Create(string description, out string? detail)
    {
        detail = null;
        try
        {
            var scope = new ManagementScope(Scope);
            using var class_ = new ManagementClass(scope, new ManagementPath("SystemRestore"), null);
            // Validation is the provider's, not this method's: it reports through the returned code.
            var value = class_.InvokeMethod("CreateRestorePoint", [description, ModifySettings, BeginSystemChange]);
            // The return may arrive boxed as uint or as another numeric type; either path gives a
            // uint code.
            var code = value as uint? ?? Convert.ToUInt32(value, System.Globalization.CultureInfo.InvariantCulture);
            if (code is 0)
                return RestorePointOutcome.Requested;
            // The token is the code, hexadecimal so it reads the same everywhere.
            detail = $"0x{code:X8}";
            // Only the low 16 bits are compared, so both 1058 and 0x80070422 map to Disabled.
            return (code & 0xFFFFu) == ErrorServiceDisabled ? RestorePointOutcome.Disabled : RestorePointOutcome.Failed;
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or InvalidCastException or FormatException)
        {
            // An exception's message becomes the detail, while a returned code gives the hex
            // detail above.
            detail = ex.Message;
            return RestorePointOutcome.Failed;
        }
    }
}
