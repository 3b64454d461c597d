using System.Globalization;

namespace EvraFen.App.ViewModels;

/// <summary>One axis of the radar: its label and its value, if one was measured.</summary>
public sealed record RadarAxis(string Label, int? Value)
{
    /// <summary>The value for display, or a dash when there is none.</summary>
    public string ValueText => Value?.ToString(CultureInfo.CurrentCulture) ?? "—";
}
