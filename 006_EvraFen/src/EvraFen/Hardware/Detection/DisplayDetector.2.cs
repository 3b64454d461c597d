using EvraFen.Core.Model;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Graphics.Gdi;
namespace EvraFen.Hardware.Detection;
/// <summary>
/// Enumerate attached displays through the Win32 display configuration.
/// WMI's Win32_VideoController exposes a single current resolution and refresh, so the maximum
/// refresh rate would be unknowable from it.
/// </summary>
internal static class DisplayDetector
{
    /// <summary>One display mode —  resolution, depth, refresh, and whether it's interlaced.</summary>
    internal readonly record struct Mode(uint Width, uint Height, uint Bits, uint Hz, bool Interlaced = false);
    public static IReadOnlyList<DisplayInfo> Detect()
    {
        var result = new List<DisplayInfo>();
        // Adapters are indexed from 0 until EnumDisplayDevices fails; detached adapters are
        // skipped but do not end the loop.
        for (uint di = 0; ; di++)
        {
            // cb must hold the struct size before the call, or the API rejects the buffer.
            var dev = new DISPLAY_DEVICEW { cb = (uint)Marshal.SizeOf<DISPLAY_DEVICEW>() };
            if (!PInvoke.EnumDisplayDevices(null, di, ref dev, 0)) break;
            // Only outputs on the desktop are reported; inactive adapters have no usable mode.
            if ((dev.StateFlags & DISPLAY_DEVICE_STATE_FLAGS.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0) continue;
            var name = dev.DeviceName.ToString();
            // No current mode → nothing to report.
            if (CurrentMode(name) is not { } current) continue;
            result.Add(new DisplayInfo
            {
                DeviceName = name,
                AdapterName = dev.DeviceString.ToString(),
                AdapterHardwareId = dev.DeviceID.ToString(),
                MonitorName = MonitorName(name),
                Primary = (dev.StateFlags & DISPLAY_DEVICE_STATE_FLAGS.DISPLAY_DEVICE_PRIMARY_DEVICE) != 0,
                Width = (int)current.Width,
                Height = (int)current.Height,
                BitsPerPixel = (int)current.Bits,
                CurrentHz = (int)current.Hz,
                MaxHzAtResolution = (int)MaxRefresh(name, current),
            });
        }
        // Empty when no output is attached to the desktop.
        return result;
    }
    private const uint AttachedToDesktop = 0x00000001;
    private const uint PrimaryDevice = 0x00000004;
    private const uint Interlaced = 0x00000002;
    /// <summary>Every mode the display supports.</summary>
    internal static IEnumerable<Mode> Modes(string deviceName)
    {
        for (uint i = 0; ; i++)
        {
            // dmSize must be set before each call so the API knows which DEVMODEW layout it is
            // filling; a fresh struct per index avoids stale fields.
            var mode = new DEVMODEW { dmSize = (ushort)Marshal.SizeOf<DEVMODEW>() };
            // Mode indices run from 0 until the call fails; the first failing index ends the list,
            // so no mode past a gap is seen.
            if (!PInvoke.EnumDisplaySettingsEx(deviceName, (ENUM_DISPLAY_SETTINGS_MODE)i, ref mode, 0)) yield break;
            yield return new Mode(
                mode.dmPelsWidth, mode.dmPelsHeight, mode.dmBitsPerPel, mode.dmDisplayFrequency,
                (mode.Anonymous2.dmDisplayFlags & Interlaced) != 0);
        }
    }
    /// <summary>The current mode, or null when the output has no current settings.</summary>
    internal static Mode? CurrentMode(string deviceName)
    {
        var mode = new DEVMODEW { dmSize = (ushort)Marshal.SizeOf<DEVMODEW>() };
        if (!PInvoke.EnumDisplaySettingsEx(deviceName, ENUM_DISPLAY_SETTINGS_MODE.ENUM_CURRENT_SETTINGS, ref mode, 0))
            return null;
        // Interlaced is left false here, so the current mode is never treated as interlaced.
        return new Mode(mode.dmPelsWidth, mode.dmPelsHeight, mode.dmBitsPerPel, mode.dmDisplayFrequency);
    }
    /// <summary>
    /// The highest non-interlaced refresh rate the display supports at the current resolution and depth.
    /// Falls back to the current refresh when no matching mode is listed.
    /// </summary>
    internal static uint MaxRefresh(string deviceName, Mode current) =>
        Modes(deviceName)
            .Where(m => m.Width == current.Width && m.Height == current.Height
                        && m.Bits == current.Bits && !m.Interlaced)
            .Select(m => m.Hz)
            .DefaultIfEmpty(current.Hz)
            .Max();
    /// <summary>
    /// Returns null when the adapter has no monitor below it.
    /// </summary>
    private static string? MonitorName(string adapterDeviceName)
    {
        // The monitor below an adapter is index 0; its DeviceString is the monitor name.
        var dev = new DISPLAY_DEVICEW { cb = (uint)Marshal.SizeOf<DISPLAY_DEVICEW>() };
        // Passing the adapter name enumerates its monitors; null means no monitor was found.
        return PInvoke.EnumDisplayDevices(adapterDeviceName, 0, ref dev, 0)
            ? dev.DeviceString.ToString()
            : null;
    }
}
