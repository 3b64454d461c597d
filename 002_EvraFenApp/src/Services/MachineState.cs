/*
 * Holds one loaded snapshot of the machine for the screens: profile, audit, revert plan with the
 * text explaining an empty one, and load time as positional values, with benchmark runs, game
 * session settings and issues, agent status, installed and hidden games and priority as optional
 * init-only properties. Each optional property falls back to an empty collection, the default
 * session settings, false, zero or GamePriority.None, so a snapshot built from the positional
 * values alone is complete and never carries null lists.
 */
using EvraFen.Bench.Model;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.App.Services;

/// <summary>What the Optimize screen loads from the engine.</summary>
/// <param name="RevertPlan">Empty when there is nothing to undo, or when the
/// journal could not be read — <see cref="RevertProblem"/> says which.</param>
public sealed partial record MachineState(
    SystemProfile Profile,
    AuditReport Audit,
    RevertPlan RevertPlan,
    string? RevertProblem,
    DateTimeOffset LoadedAt)
{
    /// <summary>Every run this machine still has a record of, oldest first.</summary>
    public IReadOnlyList<BenchRun> BenchRuns { get; init; } = Array.Empty<BenchRun>();

    /// <summary>Saved runs that could not be read from disk. In use by a
    /// concurrent write, or corrupt — named plainly rather than quietly
    /// shortening the comparison chart.</summary>
    public int UnreadableBenchFiles { get; init; }

    /// <summary>The games screen's input — what every game's process is
    /// currently set to, read once alongside the rest of the screens.</summary>
    public GameSessionSettings SessionSettings { get; init; } = GameSessionSettings.Default;

    /// <summary>Anything found in the saved per-game settings file that could
    /// not be parsed — named plainly rather than silently reset.</summary>
    public IReadOnlyList<SessionSettingsIssue> SessionIssues { get; init; } = Array.Empty<SessionSettingsIssue>();

    /// <summary>Whether the background agent is running right now, as several
    /// screens describe it with one phrase.</summary>
    public bool AgentRunning { get; init; }

    /// <summary>Installed games, refreshed with the rest of the machine
    /// snapshot — cheap to re-detect, but not re-checked on every launch
    /// query.</summary>
    public IReadOnlyList<InstalledGame> Games { get; init; } = Array.Empty<InstalledGame>();

    /// <summary>Games the user chose to stop showing, stored on the user's
    /// own terms rather than hard-coded (see <see cref="GameStore"/>).</summary>
    public IReadOnlyList<string> HiddenGames { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Stays GamePriority.None unless the loader sets it, like the other init-only properties that
    /// keep their defaults when left out.
    /// </summary>
    public GamePriority Priority { get; init; } = GamePriority.None;
}
