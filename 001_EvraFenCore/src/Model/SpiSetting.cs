/*
 * Thirteen SystemParameters settings numbered 0 to 12 in declaration order, so Mouse is the
 * default value of an unset setting.
 */
namespace EvraFen.Core.Model;

/// <summary>Engine-allowed SystemParameters (SPI) settings.</summary>
public enum SpiSetting
{
    Mouse,
    MinAnimate,
    MenuAnimation,
    TooltipAnimation,
    ComboBoxAnimation,
    ListBoxSmoothScrolling,
    ClientAreaAnimation,
    CursorShadow,
    DropShadow,
    MenuShowDelay,
    StickyKeys,
    FilterKeys,
    ToggleKeys
}
