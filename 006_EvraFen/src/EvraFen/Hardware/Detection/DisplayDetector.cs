/*
 * Walks the display adapters with EnumDisplayDevices and builds a DisplayInfo for each one that is
 * attached to the desktop and reports a current mode. CurrentMode gives the active resolution,
 * depth and rate. Modes lazily lists every mode the device offers, and MaxRefresh filters that
 * list to the current resolution and depth to find the top non-interlaced rate. MonitorName asks
 * for the first monitor under the adapter's device name.
 */
using System.Runtime.InteropServices;
using EvraFen.Core.Model;
using EvraFen.Hardware.Native;
using Windows.Win32;
using Windows.Win32.Graphics.Gdi;

namespace EvraFen.Hardware.Detection;

/// <summary>
/// Display adapters, their attached monitor, the <b>current</b> mode, and the highest
/// refresh rate that same resolution and colour depth supports — the "a 144 Hz panel sits
/// at 60 Hz" finding. Uses <c>EnumDisplayDevices</c>/<c>EnumDisplaySettingsEx</c>.
/// Only devices <c>DISPLAY_DEVICE_ATTACHED_TO_DESKTOP</c> are reported.
/// </summary>
internal static class DisplayDetector
{
    private const uint AttachedToDesktop = 0x00000001;
    private const uint PrimaryDevice = 0x00000004;
    private const uint Interlaced = 0x00000002;

    public static IReadOnlyList<DisplayInfo> Detect()
    {
        var displays = new List<DisplayInfo>();
        // Adapter indices run from zero until EnumDisplayDevices returns false, and that failure
        // is the only way the loop ends.
        for (uint adapter = 0; ; adapter++)
        {
            // The struct is rebuilt on each pass with cb set to its size, as the Win32 call
            // requires, so no field carries over from the previous adapter.
            var device = new DISPLAY_DEVICEW { cb = (uint)Marshal.SizeOf<DISPLAY_DEVICEW>() };
            if (!PInvoke.EnumDisplayDevices(null, adapter, ref device, 0))
                break;
            if ((device.StateFlags & DISPLAY_DEVICE_STATE_FLAGS.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0)
                continue;
            string deviceName = device.DeviceName.ToString();
            // An attached adapter whose current settings can't be read is skipped rather than
            // reported with zero size.
            if (CurrentMode(deviceName) is not { } current)
                continue;

            // Example of MaxHzAtResolution: the current mode is 1920×1080 at 32 bits and 60 Hz,
            // and the non-interlaced rates listed at that size and depth are 60, 120 and 144, so
            // it is 144. If no listed mode matches, it falls back to the current 60.
            displays.Add(new DisplayInfo
            {
                DeviceName = deviceName,
                AdapterName = device.DeviceString.ToString(),
                AdapterHardwareId = device.DeviceID.ToString(),
                MonitorName = MonitorName(deviceName),
                Primary = (device.StateFlags & DISPLAY_DEVICE_STATE_FLAGS.DISPLAY_DEVICE_PRIMARY_DEVICE) != 0,
                Width = (int)current.Width,
                Height = (int)current.Height,
                BitsPerPixel = (int)current.Bits,
                CurrentHz = (int)current.Hz,
                MaxHzAtResolution = (int)MaxRefresh(deviceName, current),
            });
        }
        return displays;
    }

    internal static IEnumerable<Mode> Modes(string deviceName)
    {
        // Indices start at zero and enumeration stops at the first index the API rejects. The
        // sequence is lazy, so every enumeration queries the driver again.
        for (int index = 0; ; index++)
        {
            var devMode = new DEVMODEW { dmSize = (ushort)Marshal.SizeOf<DEVMODEW>() };
            if (!PInvoke.EnumDisplaySettingsEx(deviceName,
                    (ENUM_DISPLAY_SETTINGS_MODE)(uint)index, ref devMode, 0))
                yield break;
            yield return new Mode(devMode.dmPelsWidth, devMode.dmPelsHeight,
                devMode.dmBitsPerPel, devMode.dmDisplayFrequency,
                (devMode.Anonymous2.dmDisplayFlags & Interlaced) != 0);
        }
    }

    internal static Mode? CurrentMode(string deviceName)
    {
        var devMode = new DEVMODEW { dmSize = (ushort)Marshal.SizeOf<DEVMODEW>() };
        return PInvoke.EnumDisplaySettingsEx(
                deviceName, ENUM_DISPLAY_SETTINGS_MODE.ENUM_CURRENT_SETTINGS, ref devMode, 0)
            ? new Mode(devMode.dmPelsWidth, devMode.dmPelsHeight,
                devMode.dmBitsPerPel, devMode.dmDisplayFrequency, Interlaced: false)
            : null;
    }

    /// <summary>The highest non-interlaced rate at the current resolution and depth.</summary>
    internal static uint MaxRefresh(string deviceName, Mode current) =>
        Modes(deviceName)
            .Where(m => m.Width == current.Width && m.Height == current.Height
                     && m.Bits == current.Bits && !m.Interlaced)
            .Select(m => m.Hz)
            .DefaultIfEmpty(current.Hz)
            .Max();

    private static string? MonitorName(string adapterDeviceName)
    {
        var monitor = new DISPLAY_DEVICEW { cb = (uint)Marshal.SizeOf<DISPLAY_DEVICEW>() };
        // Passing the adapter's device name with index 0 returns the first monitor attached to
        // that adapter, or null when there is none.
        return PInvoke.EnumDisplayDevices(adapterDeviceName, 0, ref monitor, 0)
            ? monitor.DeviceString.ToString()
            : null;
    }

    /// <param name="Hz">Vertical refresh rate (<c>0</c> or <c>1</c> mean the adapter default).</param>
    internal readonly record struct Mode(uint Width, uint Height, uint Bits, uint Hz, bool Interlaced = false);
}
