using EvraFen.Bench.Model;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.App.Services;

/// <summary>
/// Stan maszyny odczytany w jednej rundzie: profil, audyt i plan cofnięcia.
/// </summary>
public sealed record MachineState(
    SystemProfile Profile,
    AuditReport Audit,
    RevertPlan RevertPlan,
    string? RevertProblem,
    DateTimeOffset LoadedAt)
{
    /// <summary>
    /// Wyniki benchmarków — brak danych = lista pusta.
    /// </summary>
    public IReadOnlyList<BenchRun> BenchRuns { get; init; } = [];

    /// <summary>
    /// Liczba plików benchmarku, których nie dało się odczytać.
    /// </summary>
    public int UnreadableBenchFiles { get; init; }

    /// <summary>
    /// Ustawienia sesji gry.
    /// </summary>
    public GameSessionSettings SessionSettings { get; init; } = GameSessionSettings.Default;

    /// <summary>Problemy z ustawieniami sesji — pusta lista = brak problemów.</summary>
    public IReadOnlyList<SessionSettingsIssue> SessionIssues { get; init; } = [];

    /// <summary>
    /// Czy agent działa.
    /// </summary>
    public bool AgentRunning { get; init; }

    /// <summary>
    /// Zainstalowane gry wykryte na maszynie.
    /// </summary>
    public IReadOnlyList<InstalledGame> Games { get; init; } = [];

    /// <summary>
    /// Gry ukryte na liście <see cref="Games"/>.
    /// </summary>
    public IReadOnlyList<string> HiddenGames { get; init; } = [];

    /// <summary>
    /// Stan priorytetu gry.
    /// </summary>
    public GamePriority Priority { get; init; } = GamePriority.None;
}
