/*
 * Reads and sets the memory-compression state through the PS_MMAgent WMI class, opening a new
 * class binding on every call. The read turns WMI, COM and access failures into null. The write
 * lets those exceptions reach the caller and throws when ReturnValue is non-zero.
 */
using EvraFen.Core.Abstractions;
using System.Management;

namespace EvraFen.Core.Windows;

/// <summary>
/// Memory compression through the PS_MMAgent WMI class behind the MMAgent cmdlets: the Get
/// method's cmdletOutput for the state, Enable and Disable with the MemoryCompression flag.
/// </summary>
public sealed class WindowsMemoryAgent : IMemoryAgent
{
    private const string Scope = @"\\.\root\Microsoft\Windows\PS_MMAgent";

    /// <inheritdoc />
    public bool? MemoryCompression()
    {
        try
        {
            using var agent = new ManagementClass(new ManagementScope(Scope), new ManagementPath("PS_MMAgent"), null);
            using ManagementBaseObject? output = agent.InvokeMethod("Get", null, null);
            // Null when the output, its cmdletOutput object or a boolean MemoryCompression value
            // is missing.
            return output?["cmdletOutput"] is ManagementBaseObject detail &&
                detail["MemoryCompression"] is bool enabled
                    ? enabled
                    : null;
        }
        catch (Exception ex) when (ex is ManagementException or
            System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public void SetMemoryCompression(bool enabled)
    {
        using var agent = new ManagementClass(new ManagementScope(Scope), new ManagementPath("PS_MMAgent"), null);
        using ManagementBaseObject parameters = agent.GetMethodParameters(enabled ? "Enable" : "Disable");
        // The flag names memory compression as the feature for both methods; only the method name
        // picks enable or disable.
        parameters["MemoryCompression"] = true;
        using ManagementBaseObject? output = agent.InvokeMethod(enabled ? "Enable" : "Disable", parameters, null);
        // A missing or non-integer ReturnValue counts as success.
        if (output?["ReturnValue"] is int status && status != 0)
        {
            throw new InvalidOperationException($"MMAgent {(enabled ? "Enable" : "Disable")} failed ({status}).");
        }
    }
}
