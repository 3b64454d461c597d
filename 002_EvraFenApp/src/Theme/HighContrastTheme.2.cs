using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace EvraFen.App.Theme;

/// <summary>
/// Theme załadowany gdy Windows highContrast jest aktywny. Mapuje nasze tokeny na
/// kolory systemowe (SystemColors...) które respektują palette highContrast-*.
/// </summary>
public static partial class HighContrastTheme
{
}
