/*
 * Reads and changes display modes through the Win32 display-settings calls. Current reads the
 * active mode of a device, and Modes walks its mode list lazily. GetDisplays and GetModes filter
 * that list down to non-interlaced modes that match the current settings. SetRefresh and SetMode
 * each re-read the current mode and refuse any target the mode list does not offer. They then pass
 * the edited mode to Change twice: first as a driver test, then as a stored change.
 */
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace EvraFen.Core.Windows;

/// <summary>
/// The attached displays, their current modes and the refresh rates the driver offers at those
/// settings; mode and refresh changes are tested with the driver before they are stored.
/// </summary>
public sealed class WindowsDisplayManager : IDisplayManager
{
    private const uint AttachedToDesktop = 0x1;
    /// <summary>
    /// Modes with this bit set are left out of every list and every check in this class.
    /// </summary>
    private const uint Interlaced = 0x2; // DM_INTERLACED in dmDisplayFlags

    /// <inheritdoc />
    public IReadOnlyList<DisplayModeEntry> GetDisplays()
    {
        List<DisplayModeEntry> displays = [];
        // Adapter indices are tried from 0 upward until EnumDisplayDevices fails; detached devices
        // and devices without current settings are skipped, and the loop goes on past them.
        for (uint index = 0; ; index++)
        {
            var device = new DISPLAY_DEVICEW { cb = (uint)Marshal.SizeOf<DISPLAY_DEVICEW>() };
            if (!PInvoke.EnumDisplayDevices(null, index, ref device, 0))
            {
                break;
            }
            if ((device.StateFlags & DISPLAY_DEVICE_STATE_FLAGS.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0)
            {
                continue;
            }
            string name = device.DeviceName.ToString();
            if (Current(name) is not { } current)
            {
                continue;
            }
            // The highest refresh rate among non-interlaced modes at the current width, height and
            // colour depth, or the current rate when there are none; for example, a current mode
            // of 1920x1080 at 60 Hz with listed rates of 60 and 144 at that size gives 144.
            uint maximum = Modes(name)
                .Where(m => m.dmPelsWidth == current.dmPelsWidth &&
                    m.dmPelsHeight == current.dmPelsHeight && m.dmBitsPerPel == current.dmBitsPerPel &&
                    (m.Anonymous2.dmDisplayFlags & Interlaced) == 0)
                .Select(m => m.dmDisplayFrequency)
                .DefaultIfEmpty(current.dmDisplayFrequency)
                .Max();
            displays.Add(new DisplayModeEntry(name, current.dmPelsWidth, current.dmPelsHeight,
                current.dmBitsPerPel, current.dmDisplayFrequency, maximum));
        }
        return displays;
    }

    /// <inheritdoc />
    public void SetRefresh(string deviceName, uint width, uint height, uint bitsPerPixel, uint hz)
    {
        if (Current(deviceName) is not { } mode)
        {
            throw new InvalidOperationException($"Display {deviceName} is not attached.");
        }
        // Refuse the change when the resolution moved since it was read.
        if (mode.dmPelsWidth != width || mode.dmPelsHeight != height || mode.dmBitsPerPel != bitsPerPixel)
        {
            throw new InvalidOperationException(
                $"Display {deviceName} changed resolution since it was read: nothing changed.");
        }
        // The requested rate must appear in the mode list at exactly this size and depth,
        // non-interlaced, before the driver is asked.
        if (!Modes(deviceName).Any(m => m.dmPelsWidth == width && m.dmPelsHeight == height &&
            m.dmBitsPerPel == bitsPerPixel && m.dmDisplayFrequency == hz &&
            (m.Anonymous2.dmDisplayFlags & Interlaced) == 0))
        {
            throw new InvalidOperationException($"Display {deviceName} does not offer {hz} Hz at {width}x{height}.");
        }

        // Only the frequency changes; dmFields marks size, depth and frequency as the fields the
        // driver should read.
        mode.dmDisplayFrequency = hz;
        mode.dmFields = DEVMODE_FIELD_FLAGS.DM_BITSPERPEL | DEVMODE_FIELD_FLAGS.DM_PELSWIDTH
            | DEVMODE_FIELD_FLAGS.DM_PELSHEIGHT | DEVMODE_FIELD_FLAGS.DM_DISPLAYFREQUENCY;
        // The test pass lets the driver refuse before anything is applied; Change throws on a
        // refusal, so the stored change below runs only after a successful test.
        Change(deviceName, mode, CDS_TYPE.CDS_TEST);
        Change(deviceName, mode, CDS_TYPE.CDS_UPDATEREGISTRY);
    }

    /// <inheritdoc />
    public IReadOnlyList<DisplayModeOption> GetModes(string deviceName) => Current(deviceName) is not { } current
        ? []
        : Modes(deviceName)
            .Where(m => m.dmBitsPerPel == current.dmBitsPerPel &&
                (m.Anonymous2.dmDisplayFlags & Interlaced) == 0 && m.dmDisplayFrequency > 1)
            .Select(m => new DisplayModeOption(m.dmPelsWidth, m.dmPelsHeight, m.dmDisplayFrequency))
            .Distinct()
            .OrderByDescending(m => m.Width * m.Height)
            .ThenByDescending(m => m.Hz)
            .ToList();

    /// <inheritdoc />
    public void SetMode(string deviceName, DisplayModeOption target)
    {
        if (Current(deviceName) is not { } mode)
        {
            throw new InvalidOperationException($"Display {deviceName} is not attached.");
        }
        // Validation goes through GetModes, so the target must have the current colour depth, be
        // non-interlaced and have a rate above 1, compared by DisplayModeOption equality.
        if (!GetModes(deviceName).Contains(target))
        {
            throw new InvalidOperationException(
                $"Display {deviceName} does not offer {target.Width}x{target.Height} at {target.Hz} Hz.");
        }
        // Width, height and rate come from the target, while the colour depth stays the current
        // one, which GetModes already required.
        mode.dmPelsWidth = target.Width;
        mode.dmPelsHeight = target.Height;
        mode.dmDisplayFrequency = target.Hz;
        mode.dmFields = DEVMODE_FIELD_FLAGS.DM_BITSPERPEL | DEVMODE_FIELD_FLAGS.DM_PELSWIDTH
            | DEVMODE_FIELD_FLAGS.DM_PELSHEIGHT | DEVMODE_FIELD_FLAGS.DM_DISPLAYFREQUENCY;
        // Same order as SetRefresh: test first, then store.
        Change(deviceName, mode, CDS_TYPE.CDS_TEST);
        Change(deviceName, mode, CDS_TYPE.CDS_UPDATEREGISTRY);
    }

    /// <summary>
    /// The mode arrives by value, so the address passed is that of this method's own copy; the
    /// device name is pinned for the call, and any result other than success throws with the flags
    /// and the result code.
    /// </summary>
    private static unsafe void Change(string deviceName, DEVMODEW mode, CDS_TYPE flags)
    {
        DISP_CHANGE change;
        fixed (char* name = deviceName)
        {
            change = PInvoke.ChangeDisplaySettingsEx(name, &mode, HWND.Null, flags, null);
        }
        if (change != DISP_CHANGE.DISP_CHANGE_SUCCESSFUL)
        {
            throw new InvalidOperationException($"ChangeDisplaySettingsEx({flags}) refused by the driver: {change}.");
        }
    }

    /// <summary>
    /// dmSize must be set before the call; ENUM_CURRENT_SETTINGS reads the active mode, not the
    /// stored one.
    /// </summary>
    private static DEVMODEW? Current(string deviceName)
    {
        var mode = new DEVMODEW { dmSize = (ushort)Marshal.SizeOf<DEVMODEW>() };
        // A name without current settings reads as not attached.
        return PInvoke.EnumDisplaySettingsEx(deviceName, ENUM_DISPLAY_SETTINGS_MODE.ENUM_CURRENT_SETTINGS, ref mode, 0)
            ? mode
            : null;
    }

    /// <summary>
    /// Lazy: each enumeration queries the driver again from mode 0 until the call fails, so every
    /// caller sees the list as it is at that moment, and Any can stop at the first match.
    /// </summary>
    private static IEnumerable<DEVMODEW> Modes(string deviceName)
    {
        for (int index = 0; ; index++)
        {
            // A fresh structure with dmSize set for each index, so no fields carry over from the
            // previous mode.
            var mode = new DEVMODEW { dmSize = (ushort)Marshal.SizeOf<DEVMODEW>() };
            if (!PInvoke.EnumDisplaySettingsEx(deviceName, (ENUM_DISPLAY_SETTINGS_MODE)(uint)index, ref mode, 0))
            {
                yield break;
            }
            yield return mode;
        }
    }
}
