using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Windows;

public sealed partial class WindowsRestorePoints : IRestorePoints
{
    public RestorePointOutcome Create(string description, out string? detail)
    {
        detail = null;

        try
        {
            using var scope = new ManagementClass(new ManagementScope(Scope), new ManagementPath("SystemRestore"), null);
            object? result = scope.InvokeMethod("CreateRestorePoint", [description, ModifySettings, BeginSystemChange]);
            // The return value is taken directly when it is a uint and converted otherwise.
            uint status = result as uint? ?? Convert.ToUInt32(result, CultureInfo.InvariantCulture);

            // 0 only means the request was accepted, so it is reported as requested.
            if (status == 0)
            {
                return RestorePointOutcome.Requested;
            }

            // The full code is kept for the report, e.g. "0x80070422".
            detail = $"0x{status:X8}";
            // The low 16 bits carry the Win32 code, e.g. 0x80070422 & 0xFFFF = 0x422 = 1058.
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
