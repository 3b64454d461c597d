/*
 * The screens' texts, looked up by key in the app's string resources (Strings.resx) for the
 * current UI culture. A key with no text reads as the key itself, so a missing entry shows where
 * it is missing instead of an empty label. Format fills a text's placeholders in the current
 * culture.
 */
using System.Globalization;
using System.Resources;

namespace EvraFen.App.Localization;

/// <summary>The localized texts of the app.</summary>
public static class UiText
{
    private static readonly ResourceManager Resources =
        new("EvraFen.App.Localization.Strings", typeof(UiText).Assembly);

    /// <summary>Whether a text exists under this key.</summary>
    public static bool Has(string key) => Lookup(key) is not null;

    /// <summary>The text under this key, or the key itself when there is none.</summary>
    public static string Get(string key) => Lookup(key) ?? key;

    /// <summary>The text under this key with its placeholders filled in.</summary>
    public static string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    private static string? Lookup(string key)
    {
        try
        {
            return Resources.GetString(key, CultureInfo.CurrentUICulture);
        }
        catch (MissingManifestResourceException)
        {
            return null;
        }
    }
}
