/*
 * Reads and writes a fixed set of Windows system settings through SystemParametersInfo, exchanging
 * each setting's value as a list of integers. Get and Set both switch on SpiSetting. Mouse uses
 * three values, animation and menu delay use their own struct or scalar forms, the three
 * accessibility-key settings expose only their dwFlags, and every other setting goes through
 * BoolActions to find its get/set action pair. Each native call goes through Call, which turns a
 * false return into a Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;

using Windows.Win32;
using Windows.Win32.UI.Accessibility;
using Windows.Win32.UI.WindowsAndMessaging;

namespace EvraFen.Core.Windows;

/// <summary>
/// Reads and writes the system parameters.
/// </summary>
public sealed class WindowsSystemParameters : ISystemParameters
{
    /// <summary>
    /// Writes use these flags so the change is saved to the user profile and broadcast as
    /// WM_SETTINGCHANGE to running windows; reads pass default, meaning no flags.
    /// </summary>
    private const SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS Persist =
        SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS.SPIF_UPDATEINIFILE |
        SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS.SPIF_SENDCHANGE;

    /// <inheritdoc />
    public unsafe IReadOnlyList<int> Get(SpiSetting setting)
    {
        switch (setting)
        {
            case SpiSetting.Mouse:
            {
                // SPI_GETMOUSE fills an array of three ints, so a stack buffer of that size is
                // passed as pvParam.
                int* values = stackalloc int[3];

                Call(SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETMOUSE, 0u, values, default);
                return [values[0], values[1], values[2]];
            }

            case SpiSetting.MinAnimate:
            {
                // cbSize must be filled in before the call, and the same size is passed as
                // uiParam.
                var animation = new ANIMATIONINFO
                {
                    cbSize = (uint)sizeof(ANIMATIONINFO)
                };

                Call(SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETANIMATION, animation.cbSize, &animation, default);
                return [animation.iMinAnimate];
            }

            case SpiSetting.MenuShowDelay:
            {
                uint delay = 0u;

                Call(SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETMENUSHOWDELAY, 0u, &delay, default);
                return [(int)delay];
            }

            case SpiSetting.StickyKeys:
                // dwFlags is a uint-based enum, so it is cast to uint and then to int; a flag word
                // with the top bit set, such as 0x80000000, comes out negative, and Set's (uint)
                // cast turns it back into the same bits.
                return [(int)(uint)ReadStickyKeys().dwFlags];

            case SpiSetting.FilterKeys:
                return [(int)ReadFilterKeys().dwFlags];

            case SpiSetting.ToggleKeys:
                return [(int)ReadToggleKeys().dwFlags];

            default:
            {
                // Any setting not handled by an earlier case must have an entry in BoolActions, or
                // it throws ArgumentOutOfRangeException.
                var action = BoolActions(setting).Get;
                int flag = 0;

                Call(action, 0u, &flag, default);
                // Any nonzero BOOL is reported as 1, so callers only ever see 0 or 1.
                return [flag != 0 ? 1 : 0];
            }
        }
    }

    /// <inheritdoc />
    public unsafe void Set(SpiSetting setting, IReadOnlyList<int> values)
    {
        if (setting == SpiSetting.Mouse)
        {
            if (values.Count != 3)
            {
                throw new ArgumentException("SPI_SETMOUSE takes exactly three values.", nameof(values));
            }

            int* parameters = stackalloc int[] { values[0], values[1], values[2] };
            Call(SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETMOUSE, 0u, parameters, Persist);
            return;
        }

        // This count check runs before the switch, so a setting with no action pair and the wrong
        // count fails with ArgumentException rather than ArgumentOutOfRangeException.
        if (values.Count != 1)
        {
            throw new ArgumentException($"{setting} takes exactly one value.", nameof(values));
        }

        var value = values[0];

        switch (setting)
        {
            case SpiSetting.MinAnimate:
            {
                var animation = new ANIMATIONINFO
                {
                    cbSize = (uint)sizeof(ANIMATIONINFO),
                    iMinAnimate = value
                };

                Call(SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETANIMATION, animation.cbSize, &animation, Persist);
                return;
            }

            case SpiSetting.MenuShowDelay:
                // The delay goes in uiParam with no pointer; the checked cast throws
                // OverflowException for negatives such as -1 instead of wrapping to 4294967295.
                Call(SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETMENUSHOWDELAY, checked((uint)value), null, Persist);
                return;

            case SpiSetting.StickyKeys:
            {
                // The current struct is read first so that cbSize and every field other than
                // dwFlags keep their present values, with only the flags replaced.
                var keys = ReadStickyKeys();
                keys.dwFlags = (STICKYKEYS_FLAGS)(uint)value;
                Call(SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETSTICKYKEYS, keys.cbSize, &keys, Persist);
                return;
            }

            case SpiSetting.FilterKeys:
            {
                var keys = ReadFilterKeys();
                keys.dwFlags = (uint)value;
                Call(SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETFILTERKEYS, keys.cbSize, &keys, Persist);
                return;
            }

            case SpiSetting.ToggleKeys:
            {
                var keys = ReadToggleKeys();
                keys.dwFlags = (uint)value;
                Call(SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETTOGGLEKEYS, keys.cbSize, &keys, Persist);
                return;
            }

            default:
            {
                // The unsigned comparison also rejects negatives: -1 becomes 4294967295, which is
                // greater than 1.
                if ((uint)value > 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(values), value, "Boolean settings take 0 or 1.");
                }

                // For these set actions the 0 or 1 is passed as the pvParam value itself, not as a
                // pointer to it.
                Call(BoolActions(setting).Set, 0u, (void*)(nint)value, Persist);
                return;
            }
        }
    }

    /// <summary>
    /// Maps each on/off setting to its matching get and set actions; any other setting throws,
    /// which makes this the single list of settings the default cases accept.
    /// </summary>
    private static (SYSTEM_PARAMETERS_INFO_ACTION Get, SYSTEM_PARAMETERS_INFO_ACTION Set) BoolActions(SpiSetting setting) =>
        setting switch
        {
            SpiSetting.MenuAnimation =>
                (SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETMENUANIMATION, SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETMENUANIMATION),
            SpiSetting.TooltipAnimation =>
                (SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETTOOLTIPANIMATION, SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETTOOLTIPANIMATION),
            SpiSetting.ComboBoxAnimation =>
                (SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETCOMBOBOXANIMATION, SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETCOMBOBOXANIMATION),
            SpiSetting.ListBoxSmoothScrolling =>
                (SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETLISTBOXSMOOTHSCROLLING, SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETLISTBOXSMOOTHSCROLLING),
            SpiSetting.ClientAreaAnimation =>
                (SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETCLIENTAREAANIMATION, SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETCLIENTAREAANIMATION),
            SpiSetting.CursorShadow =>
                (SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETCURSORSHADOW, SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETCURSORSHADOW),
            SpiSetting.DropShadow =>
                (SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETDROPSHADOW, SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETDROPSHADOW),

            _ => throw new ArgumentOutOfRangeException(nameof(setting), setting, null),
        };

    // ---- Reads -------------------------------------------------------------

    private static unsafe STICKYKEYS ReadStickyKeys()
    {
        // cbSize is set before the read and passed as uiParam; the returned struct is later reused
        // for writes.
        var keys = new STICKYKEYS { cbSize = (uint)sizeof(STICKYKEYS) };

        Call(SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETSTICKYKEYS, keys.cbSize, &keys, default);
        return keys;
    }

    private static unsafe FILTERKEYS ReadFilterKeys()
    {
        var keys = new FILTERKEYS { cbSize = (uint)sizeof(FILTERKEYS) };

        Call(SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETFILTERKEYS, keys.cbSize, &keys, default);
        return keys;
    }

    private static unsafe TOGGLEKEYS ReadToggleKeys()
    {
        var keys = new TOGGLEKEYS { cbSize = (uint)sizeof(TOGGLEKEYS) };

        Call(SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETTOGGLEKEYS, keys.cbSize, &keys, default);
        return keys;
    }

    // ---- Calls -------------------------------------------------------------

    private static unsafe void Call(SYSTEM_PARAMETERS_INFO_ACTION action, uint uiParam, void* pvParam,
        SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS flags)
    {
        // A false return throws a Win32Exception built from the last P/Invoke error code, so
        // callers never get back a buffer that was not filled.
        if (!PInvoke.SystemParametersInfo(action, uiParam, pvParam, flags))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
    }
}
