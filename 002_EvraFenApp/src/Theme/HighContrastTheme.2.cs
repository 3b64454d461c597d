using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace EvraFen.App.Theme;

/// <summary>
/// Theme załadowany gdy Windows highContrast jest aktywny. Mapuje nasze tokeny na
/// kolory systemowe (SystemColors...) które respektują palette highContrast-*.
/// </summary>
public static class HighContrastTheme
{
    // Frozen DropShadowEffect z zerowym blur radius — brak cieni/glow w HC.
    private static DropShadowEffect CreateNoGlow()
    {
        // Opacity 0 on top of zero depth and blur means the effect draws nothing, so the glow keys
        // still resolve while no glow appears.
        var e = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 0, Opacity = 0 };
        // Once frozen, this one instance can be shared by every Glow key and across threads
        // without change tracking.
        e.Freeze();
        return e;
    }

    private static readonly DropShadowEffect NoGlow = CreateNoGlow();

    /// <summary>
    /// Returns a new dictionary on each call. The system brushes are stored as values, so a palette
    /// change made after this call shows only in a dictionary built by a later call. Success,
    /// warning and error all share WindowTextBrush, so these states are not told apart by colour
    /// here.
    /// </summary>
    public static ResourceDictionary Create() => new()
    {
        // Backgrounds — WindowColor/WindowBrush
        ["Brush.Bg.Page"]    = SystemColors.WindowBrush,
        ["Brush.Bg.Sidebar"] = SystemColors.WindowBrush,
        ["Brush.Bg.Surface"] = SystemColors.WindowBrush,
        ["Brush.Bg.Active"]  = SystemColors.WindowBrush,

        // Lines — WindowTextColor
        ["Brush.Line.Border"]    = SystemColors.WindowTextBrush,
        ["Brush.Line.Separator"] = SystemColors.GrayTextBrush,

        // Text — WindowText / GrayText
        ["Brush.Text.Primary"]   = SystemColors.WindowTextBrush,
        ["Brush.Text.Secondary"] = SystemColors.WindowTextBrush,
        ["Brush.Text.Muted"]     = SystemColors.WindowTextBrush,
        ["Brush.Text.Faint"]     = SystemColors.GrayTextBrush,

        // State — w HC kolor tekstu systemowego, info = HotTrack.
        ["Brush.State.Success"]   = SystemColors.WindowTextBrush,
        ["Brush.State.SuccessBg"] = SystemColors.WindowBrush,
        ["Brush.State.Warning"]   = SystemColors.WindowTextBrush,
        ["Brush.State.Error"]     = SystemColors.WindowTextBrush,
        ["Brush.State.Info"]      = SystemColors.HotTrackBrush,

        // Graph
        ["Brush.Graph.Neutral"] = SystemColors.WindowTextBrush,
        ["Brush.Graph.Grid"]    = SystemColors.GrayTextBrush,

        // Brand accent — SystemColors.HighlightBrush; w HC kolor wybiera Windows.
        ["Brush.Brand.Accent"]         = SystemColors.HighlightBrush,
        ["Brush.Brand.AccentFill"]     = Brushes.Transparent,
        ["Brush.Brand.Gradient"]       = SystemColors.HighlightBrush,
        ["Brush.Brand.GradientVertical"] = SystemColors.HighlightBrush,
        ["Brush.Brand.ButtonGradient"] = SystemColors.HighlightBrush,
        ["Brush.OnBrand"]              = SystemColors.HighlightTextBrush,

        // Nowe tokeny v2.0 — wszystkie respektują system colors w HC.
        ["Brush.Bg.Shade"]       = SystemColors.WindowBrush,
        ["Brush.Brand.Violet"]   = SystemColors.HighlightBrush,   // "AI accent" rola — w HC=Highlight
        ["Brush.Brand.Cyan"]     = SystemColors.HighlightBrush,   // "AI live" rola — w HC=Highlight
        ["Brush.Brand.Deep"]     = SystemColors.WindowBrush,
        ["Brush.Text.Bright"]    = SystemColors.WindowTextBrush,
        ["Brush.Line.Hover"]     = SystemColors.HighlightBrush,
        ["Brush.Bg.Sunken"]      = SystemColors.WindowBrush,
        ["Brush.State.WarningBg"] = SystemColors.WindowBrush,

        // Tła stanów info/error.
        ["Brush.State.InfoBg"]   = SystemColors.WindowBrush,
        ["Brush.State.ErrorBg"]  = SystemColors.WindowBrush,

        // Glows — frozen DropShadowEffect z zerowym blur radius.
        ["Glow.Hover"]        = NoGlow,
        ["Glow.Pressed"]      = NoGlow,
        ["Glow.Primary"]      = NoGlow,
        ["Glow.PrimaryHover"] = NoGlow,
        ["Glow.Chip"]         = NoGlow,
        ["Glow.Error"]        = NoGlow,
        ["Glow.Success"]      = NoGlow,
    };
}
