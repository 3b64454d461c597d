namespace EvraFen.Core.Engine;

/// <summary>
/// Setările sesiunii-joc: jocurile monitorizate, purge-ul de standby din timpul sesiunii și
/// tweak-urile puse pe pauză cât rulează un joc.
/// </summary>
public sealed record GameSessionSettings
{
    /// <summary>Numărul maxim de jocuri din listă.</summary>
    public const int MaxGames = 64;

    /// <summary>
    /// PurgeThresholdMb bounds: 256 to 16384 MB, with the default of 1024 inside the range.
    /// </summary>
    public const int MinThresholdMb = 256;
    public const int MaxThresholdMb = 16384;
    /// <summary>Pragul implicit (megaocteți) al purge-ului de standby.</summary>
    public const int DefaultThresholdMb = 1024;

    /// <summary>
    /// PurgeIntervalMinutes bounds: 1 to 120 minutes, with the default of 10 inside the range.
    /// </summary>
    public const int MinIntervalMinutes = 1;
    public const int MaxIntervalMinutes = 120;
    public const int DefaultIntervalMinutes = 10;

    /// <summary>Executabilele jocurilor monitorizate (nume de fișier <c>.exe</c> sau căi complete).</summary>
    public IReadOnlyList<string> Games { get; init; } = [];

    /// <summary>Standby-purge de sesiune: cât rulează un joc, la fiecare
    /// <see cref="PurgeIntervalMinutes"/> minute se eliberează paginile standby dacă memoria
    /// disponibilă e sub <see cref="PurgeThresholdMb"/> megaocteți. Implicit oprit.</summary>
    public bool PurgeStandby { get; init; }

    /// <summary>Pragul (megaocteți) sub care un purge de sesiune chiar eliberează ceva.</summary>
    public int PurgeThresholdMb { get; init; } = DefaultThresholdMb;

    /// <summary>La câte minute se cere un standby-purge în timpul jocului.</summary>
    public int PurgeIntervalMinutes { get; init; } = DefaultIntervalMinutes;

    /// <summary>Tweak-urile puse pe pauză cât rulează o sesiune de joc și restaurate după ea.</summary>
    public IReadOnlyList<string> PauseTweaks { get; init; } = [];

    /// <summary>
    /// All defaults come from the property initializers, so new() equals Default.
    /// </summary>
    public GameSessionSettings() { }

    /// <summary>
    /// Shared instance; its properties are init-only, so changed settings are made as copies with a
    /// with expression.
    /// </summary>
    public static GameSessionSettings Default { get; } = new();
}

/// <summary>O problemă găsită în setările de sesiune-joc, cu valoarea care a cauzat-o.</summary>
public sealed record SessionSettingsIssue(SessionSettingsProblem Code, string? Value = null);
