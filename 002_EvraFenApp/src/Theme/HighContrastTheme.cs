/*
 * Builds a resource dictionary that maps every colour and glow key of the palette onto Windows
 * system colour brushes, so putting it in place of the default palette recolours each style that
 * looks up those keys. Nearly all entries come from four system brushes (window, window text, gray
 * text and highlight), decorative backdrop and effect brushes become transparent, and every glow
 * key points at one shared invisible shadow. Create returns a new dictionary on each call, while
 * the shadow instance is built once when the type initialises.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace EvraFen.App.Theme;

/// <summary>
/// The accessibility palette, drawn from the Windows high-contrast system
/// colours. Selected at runtime over the same keys the default palette
/// supplies, so every style follows without restating anything.
/// </summary>
public static partial class HighContrastTheme
{
    /// <summary>
    /// Zero depth, zero blur and zero opacity make the shadow draw nothing while still being an
    /// Effect, so a setter that reads a glow key still gets a value of the expected type.
    /// </summary>
    private static DropShadowEffect CreateNoGlow()
    {
        var effect = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 0, Opacity = 0 };
        // A frozen Freezable is read-only and can be used from any thread, which is what lets one
        // static instance serve every glow key in every dictionary.
        effect.Freeze();
        return effect;
    }

    /// <summary>
    /// Created once at type initialisation; each glow entry in every dictionary Create returns
    /// refers to this same object.
    /// </summary>
    private static readonly DropShadowEffect NoGlow = CreateNoGlow();

    /// <summary>
    /// Each call builds a new dictionary from the SystemColors brushes as they are read at that
    /// call.
    /// </summary>
    public static ResourceDictionary Create()
    {
        // Every brush here tracks the Windows high-contrast scheme rather
        // than a hard-coded black/white/yellow, so a user's high-contrast
        // preference (Ease of Access) actually takes effect and the app's
        // own theme switch honours whatever colours they already chose
        // there.
        var bg = SystemColors.WindowBrush;
        var text = SystemColors.WindowTextBrush;
        // The gray text brush is used only for the separator line, faint text and the graph grid;
        // every other text tier collapses to the window text colour.
        var muted = SystemColors.GrayTextBrush;
        // The accent is paired with HighlightTextBrush under Brush.OnBrand, so text on highlight
        // fills keeps the system's own contrast pair; the gradient keys get this solid brush in
        // place of a gradient.
        var accent = SystemColors.HighlightBrush;

        // Success, warning and error all use the window text colour over the window background, so
        // state is not told apart by colour here; only Info has its own brush.
        return new ResourceDictionary
        {
            // ----- Background -----
            ["Brush.Bg.Page"] = bg,
            ["Brush.Bg.Sidebar"] = bg,
            ["Brush.Bg.Surface"] = bg,
            ["Brush.Bg.Active"] = bg,

            // ----- Borders -----
            ["Brush.Line.Border"] = text,
            ["Brush.Line.Separator"] = muted,

            // ----- Text -----
            ["Brush.Text.Primary"] = text,
            ["Brush.Text.Secondary"] = text,
            ["Brush.Text.Muted"] = text,
            ["Brush.Text.Faint"] = muted,

            // ----- State -----
            ["Brush.State.Success"] = text,
            ["Brush.State.SuccessBg"] = bg,
            ["Brush.State.Warning"] = text,
            ["Brush.State.Error"] = text,
            ["Brush.State.Info"] = SystemColors.HotTrackBrush,

            // ----- Graph -----
            ["Brush.Graph.Neutral"] = text,
            ["Brush.Graph.Grid"] = muted,

            // ----- Brand -----
            ["Brush.Brand.Accent"] = accent,
            ["Brush.Brand.AccentFill"] = Brushes.Transparent,
            ["Brush.Brand.Gradient"] = accent,
            ["Brush.Brand.GradientVertical"] = accent,
            ["Brush.Brand.ButtonGradient"] = accent,
            ["Brush.Brand.ButtonViolet"] = accent,
            ["Brush.OnBrand"] = SystemColors.HighlightTextBrush,

            // ----- Designer helper tokens -----
            ["Brush.Bg.Shade"] = SystemColors.WindowBrush,
            ["Brush.Brand.Violet"] = accent,
            ["Brush.Brand.Cyan"] = accent,
            ["Brush.Brand.Deep"] = bg,
            ["Brush.Text.Bright"] = text,
            ["Brush.Line.Hover"] = accent,
            ["Brush.Bg.Sunken"] = bg,
            ["Brush.State.WarningBg"] = bg,
            ["Brush.State.InfoBg"] = bg,
            ["Brush.State.ErrorBg"] = bg,
            ["Brush.Bg.Glass"] = bg,
            ["Brush.Line.Sheen"] = text,
            ["Brush.Nav.Active"] = bg,
            ["Brush.Bg.GlassSolid"] = bg,
            ["Brush.Bg.Hero"] = bg,
            ["Brush.Bg.SidebarGlass"] = bg,
            ["Brush.Backdrop.Violet"] = Brushes.Transparent,
            ["Brush.Backdrop.Cyan"] = Brushes.Transparent,
            ["Brush.Backdrop.Grid"] = Brushes.Transparent,
            ["Brush.Backdrop.GridMask"] = Brushes.Transparent,
            ["Brush.Sheen.Hover"] = Brushes.Transparent,
            ["Brush.Fx.Scan"] = Brushes.Transparent,
            ["Brush.Fx.Comet"] = Brushes.Transparent,
            ["Brush.Fx.Shimmer"] = Brushes.Transparent,

            // ----- Every glow is removed rather than remapped -----
            ["Glow.Hover"] = NoGlow,
            ["Glow.Pressed"] = NoGlow,
            ["Glow.Primary"] = NoGlow,
            ["Glow.PrimaryHover"] = NoGlow,
            ["Glow.Chip"] = NoGlow,
            ["Glow.Error"] = NoGlow,
            ["Glow.Success"] = NoGlow,
            ["Glow.Card"] = NoGlow,
            ["Glow.Bar"] = NoGlow,
            ["Glow.PrimaryFill"] = NoGlow,
            ["Glow.PrimaryFillHover"] = NoGlow,
            ["Glow.Logo"] = NoGlow,
            ["Glow.Line"] = NoGlow,
            ["Glow.Title"] = NoGlow
        };
    }
}
