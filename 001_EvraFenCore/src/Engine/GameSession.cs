using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Engine;

/// <summary>
/// MODULOX's game session settings. Pure editing logic: everything here is a plain
/// function over <see cref="GameSessionSettings"/>, so the rules are provable without a disk
/// or a Windows build. Persistence is <see cref="GameSessionStore"/>.
/// </summary>
public static class GameSession
{
    /// <summary>Wire format of session.json. A forward-incompatible version is never guessed at.</summary>
    public const int Format = 1;

    /// <summary>
    /// Catalog tweak that actually changes memory (a kernel list operation), as distinct from a
    /// service pause. The strongest optimization and the one that needs elevation.
    /// </summary>
    public const string PurgeId = "mem.standby.purge";

    /// <summary>
    /// The service toggle. Not a catalog tweak (it is a setting rather than a pairable
    /// optimization), so it needs journal attribution of its own.
    /// </summary>
    public const string AgentTweakId = "session.agent";

    private sealed class SettingsFile
    {
        /// <summary>
        /// A missing format key reads as 0, which fails the Format check, so a file without it is
        /// rejected.
        /// </summary>
        public int Format { get; set; }
        public List<string>? Games { get; set; }
        public bool? PurgeStandby { get; set; }
        public int? PurgeThresholdMb { get; set; }
        public int? PurgeIntervalMinutes { get; set; }
        public List<string>? PauseTweaks { get; set; }
    }

    /// <summary>
    /// Camel-case names must stay as they are: renaming a SettingsFile property changes the key on
    /// disk, and old files then fall back to defaults for that field.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        // No \u0027 for apostrophes: hand-editing and reading the file stays honest.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// A tweak may only be paused by the session if pausing it is inherently safe: a background,
    /// non-advanced tweak whose every action is a disabled scheduled task.
    /// </summary>
    public static bool IsPausable(TweakDefinition tweak)
    {
        // No actions, nothing to toggle: pausing it would claim to do something it cannot.
        // Advanced never qualifies — experts choices are not auto-enforced at all.
        return tweak.Category == TweakCategory.Background
            && tweak.Tier != Tier.Advanced
            && tweak.Actions.Count > 0
            && tweak.Actions.All(a => a is ScheduledTaskAction { Enabled: false });
    }

    /// <summary>
    /// Reclaim standby memory now through the kernel's memory lists, reporting free memory
    /// before and after. Fails closed when writing is not allowed.
    /// </summary>
    public static (ulong? BeforeBytes, ulong? AfterBytes) PurgeStandby(EngineContext context)
    {
        // Throws before any read or purge, so a refused write leaves memory untouched and reports
        // nothing.
        context.EnsureCanWrite([PurgeId]);
        // Either reading may be null, so callers must handle a missing before or after figure.
        var before = context.Services.MemoryLists.FreeBytes();
        context.Services.MemoryLists.PurgeStandby();
        var after = context.Services.MemoryLists.FreeBytes();
        return (before, after);
    }

    /// <summary>
    /// Misconfiguration we can explain and recover from. A session listing a protected
    /// executable must never be accepted — the service must not trust its input.
    /// </summary>
    public static IReadOnlyList<SessionSettingsIssue> Validate(GameSessionSettings settings, ITweakLookup catalog)
    {
        var issues = new List<SessionSettingsIssue>();
        foreach (var game in settings.Games)
        {
            var issue = GameIssue(game);
            if (issue is not null)
            {
                issues.Add(issue);
            }
        }
        // Counts the list after de-duplication. Parse trims it to 64 afterwards, but Save refuses
        // the whole set.
        if (settings.Games.Count > 64)
        {
            issues.Add(new SessionSettingsIssue(SessionSettingsProblem.TooManyGames,
                64.ToString(CultureInfo.InvariantCulture)));
        }
        // A bounded threshold and a non-zero interval.
        if (settings.PurgeThresholdMb is < 256 or > 16384)
        {
            // Issue values are invariant-culture strings, so the text reads the same on every
            // locale.
            issues.Add(new SessionSettingsIssue(SessionSettingsProblem.ThresholdOutOfRange,
                settings.PurgeThresholdMb.ToString(CultureInfo.InvariantCulture)));
        }
        if (settings.PurgeIntervalMinutes is < 1 or > 120)
        {
            issues.Add(new SessionSettingsIssue(SessionSettingsProblem.IntervalOutOfRange,
                settings.PurgeIntervalMinutes.ToString(CultureInfo.InvariantCulture)));
        }
        // An id this build does not know, or one that is not safe to pause, is rejected,
        // never silently honored.
        foreach (var id in settings.PauseTweaks)
        {
            // The id goes to the catalog unchanged. Parse trims game names but not tweak ids, so
            // an id with surrounding spaces is rejected as not pausable.
            var tweak = catalog.Find(id);
            if (tweak is null || !IsPausable(tweak))
            {
                issues.Add(new SessionSettingsIssue(SessionSettingsProblem.TweakNotPausable, id));
            }
        }
        return issues;
    }

    /// <summary>
    /// Parse whatever was found on disk into settings the service can trust. A damaged or
    /// forward-incompatible file becomes a conservative baseline plus an explanation instead
    /// of an exception. Entries that fail validation are reported and dropped; the rest is kept.
    /// </summary>
    public static (GameSessionSettings Settings, IReadOnlyList<SessionSettingsIssue> Issues) Parse(
        string? json, ITweakLookup catalog)
    {
        // Corrupt. Conservative defaults and an explanation — never an exception.
        SettingsFile? file;
        try
        {
            // A null input is parsed as the empty string, which throws a JsonException and so
            // lands in the Unreadable branch below instead of passing null to the serializer.
            file = JsonSerializer.Deserialize<SettingsFile>(json ?? string.Empty, Json);
        }
        catch (JsonException e)
        {
            return (GameSessionSettings.Default,
                [new SessionSettingsIssue(SessionSettingsProblem.Unreadable, e.Message)]);
        }

        // A literal JSON null deserializes to a null object; that case is reported as
        // FormatUnknown with a null value, since there is no format number to show.
        if (file is null || file.Format != Format)
        {
            // Forward-incompatible (or no usable object at all). Refuse with conservative
            // defaults AND an explanation: silently running with whatever shape we guessed would
            // be exactly the quiet mishap this service must never cause.
            return (GameSessionSettings.Default,
                [new SessionSettingsIssue(SessionSettingsProblem.FormatUnknown, file?.Format.ToString(CultureInfo.InvariantCulture))]);
        }

        // Normalize: trimmed, non-empty, distinct game names; an absent field takes its default
        // (1024 MB / 10 minutes for the purge threshold and interval).
        var settings = new GameSessionSettings
        {
            Games = [.. (file.Games ?? [])
                .Select(g => (g ?? string.Empty).Trim())
                .Where(g => g.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)],
            PurgeStandby = file.PurgeStandby ?? GameSessionSettings.Default.PurgeStandby,
            PurgeThresholdMb = file.PurgeThresholdMb ?? 1024,
            PurgeIntervalMinutes = file.PurgeIntervalMinutes ?? 10,
            PauseTweaks = [.. (file.PauseTweaks ?? [])
                .Distinct(StringComparer.Ordinal)],
        };
        // Validation runs on the normalized set, so issue values are trimmed names and the lookups
        // below match entries in settings.Games exactly.
        var issues = Validate(settings, catalog);

        // Drop ONLY what was rejected; everything else is kept.
        var rejectedGames = issues
            .Where(i => i.Code is SessionSettingsProblem.GameInvalid or SessionSettingsProblem.GameProtected)
            .Select(i => i.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Tweak ids are compared ordinally while game names ignore case, the same comparers used
        // when each list was de-duplicated.
        var rejectedTweaks = issues
            .Where(i => i.Code is SessionSettingsProblem.TweakNotPausable)
            .Select(i => i.Value)
            .ToHashSet(StringComparer.Ordinal);

        // Games are capped at 64 after the rejected names are removed, so up to 64 valid names
        // survive even when the file listed more. The TooManyGames issue is still returned.
        var sanitized = settings with
        {
            Games = [.. settings.Games.Where(g => !rejectedGames.Contains(g)).Take(64)],
            PurgeThresholdMb = issues.Any(i => i.Code == SessionSettingsProblem.ThresholdOutOfRange)
                ? 1024
                : settings.PurgeThresholdMb,
            PurgeIntervalMinutes = issues.Any(i => i.Code == SessionSettingsProblem.IntervalOutOfRange)
                ? 10
                : settings.PurgeIntervalMinutes,
            PauseTweaks = [.. settings.PauseTweaks.Where(id => !rejectedTweaks.Contains(id))],
        };
        return (sanitized, issues);
    }

    /// <summary>
    /// The wire format of session.json, with every field written.
    /// </summary>
    public static string Serialize(GameSessionSettings settings) => JsonSerializer.Serialize(
        new SettingsFile
        {
            Format = Format,
            Games = [.. settings.Games],
            PurgeStandby = settings.PurgeStandby,
            PurgeThresholdMb = settings.PurgeThresholdMb,
            PurgeIntervalMinutes = settings.PurgeIntervalMinutes,
            PauseTweaks = [.. settings.PauseTweaks],
        },
        Json);

    /// <summary>
    /// Map a reported process name to a configured entry, or null.
    ///
    /// An exact (case-insensitive) match always wins. Otherwise a reported name of 14 or 15
    /// characters may be a truncated one, so it adopts the first configured entry that is
    /// longer and starts with it.
    /// </summary>
    internal static string? MatchGame(string reported, IReadOnlyList<string> games, out bool exact)
    {
        exact = false;
        foreach (var game in games)
        {
            // The exact pass runs over the whole list before any prefix match, so an exact entry
            // wins even if a longer prefix entry comes before it.
            if (string.Equals(reported, game, StringComparison.OrdinalIgnoreCase))
            {
                exact = true;
                return game;
            }
        }
        // Adoption applies only at 14 or 15 characters. Among several longer entries sharing that
        // prefix, the first in list order wins, e.g. "averylongnamex" takes the first entry
        // starting with it.
        var adopt = reported.Length is 14 or 15;
        return adopt
            ? games.FirstOrDefault(g =>
                g.Length > reported.Length
                && g.StartsWith(reported, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    public static SessionSettingsIssue? GameIssue(string game)
    {
        // An entry that is not a valid executable name is reported only as invalid; the protected
        // check runs only on well-formed names.
        if (!GuardrailRules.IsExecutableName(game))
        {
            return new SessionSettingsIssue(SessionSettingsProblem.GameInvalid, game);
        }
        if (GuardrailRules.ProtectedExecutables.Contains(game))
        {
            return new SessionSettingsIssue(SessionSettingsProblem.GameProtected, game);
        }
        return null;
    }
}

/// <summary>
/// Owns session.json's correctness. Loading a missing, damaged, or future file yields SAFE
/// DEFAULTS plus an explanation, and saving ALWAYS validates first. There is deliberately no
/// .bak fallback.
/// </summary>
public sealed class GameSessionStore
{
    private readonly Action _ensureSecure;
    private readonly Func<string?> _folderProblem;

    public GameSessionStore(GalrozaPaths paths)
        : this(Path.Combine(paths.Root, "session.json"), () => SecureDataDirectory.EnsureSecure(paths),
            () => { var i = SecureDataDirectory.Inspect(paths); return i?.Status == DataDirectoryStatus.Insecure ? i.Problem ?? "insecure" : null; })
    { }

    /// <summary>Injectable seam for tests, which deliberately do not run as SYSTEM.</summary>
    public GameSessionStore(string file, Action? ensureSecure = null, Func<string?>? folderProblem = null)
    {
        File = file;
        // Without delegates, the folder is never secured or inspected. This is the test path.
        _ensureSecure = ensureSecure ?? (() => { });
        _folderProblem = folderProblem ?? (() => null);
    }

    public string File { get; }

    /// <summary>
    /// Settings from disk. An unsafe data folder configures nothing and says why. Missing
    /// (first run) is NOT damage: it is the empty state with no issues.
    /// </summary>
    public (GameSessionSettings Settings, IReadOnlyList<SessionSettingsIssue> Issues) Load(ITweakLookup catalog)
    {
        // The folder is checked before reading, so a file in an unsafe folder is never parsed.
        var problem = _folderProblem();
        if (problem is not null)
        {
            return (GameSessionSettings.Default, [new SessionSettingsIssue(SessionSettingsProblem.FolderUnsafe, problem)]);
        }
        string? json;
        try
        {
            json = System.IO.File.ReadAllText(File);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return (GameSessionSettings.Default, []);
        }
        return GameSession.Parse(json, catalog);
    }

    /// <summary>
    /// Save with validation up front — an invalid set is a caller bug. The file is written
    /// through a temp file and then moved into place.
    /// </summary>
    public void Save(GameSessionSettings settings, ITweakLookup catalog)
    {
        // Validation runs before securing the folder or touching disk, so a rejected set leaves no
        // temp file behind.
        if (GameSession.Validate(settings, catalog).Count > 0)
        {
            throw new ArgumentException("Invalid MODULOX settings.", nameof(settings));
        }
        _ensureSecure();
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        // The temp file sits in the same directory, so the overwriting move replaces the file in
        // one step and readers never see a half-written file. A crash between the write and the
        // move can leave session.json.tmp behind.
        var temp = File + ".tmp";
        System.IO.File.WriteAllText(temp, GameSession.Serialize(settings));
        System.IO.File.Move(temp, File, true);
    }
}
