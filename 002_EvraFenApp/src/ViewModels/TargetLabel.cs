/*
 * Replaces security identifiers in a label with a localized current-user text.
 */
using System.Text.RegularExpressions;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Libellé d'une cible destiné au dialogue de confirmation : aucun SID n'y est montré.
/// </summary>
public static partial class TargetLabel
{
    /// <summary>
    /// Matches "S-1-", a number, then at least four dash-number groups: "S-1-5-21-1-2-3-1001" is
    /// masked, "S-1-5-18" is not.
    /// </summary>
    [GeneratedRegex(@"S-1-\d+(-\d+){4,}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Sid();

    /// <summary>Remplace par « l'utilisateur courant » tout SID que le libellé portait quand même.</summary>
    public static string Mask(string text)
        => Sid().Replace(text, _ => Localization.UiText.Get("Target.CurrentUser"));
}
