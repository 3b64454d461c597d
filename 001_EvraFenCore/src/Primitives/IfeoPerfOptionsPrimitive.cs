using System.Text.RegularExpressions;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// "Set Image File Execution Options CpuPriorityClass for the main game
/// executable". The executables come from a text parameter, the priority from
/// a choice parameter. Several executables (older launcher + current exe) are
/// handled with ONE action that targets exactly the configured set -- never
/// "whatever is currently running".
/// </summary>
internal sealed class IfeoPerfOptionsPrimitive : IActionPrimitive
{
    private const string IfeoPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
    public const string ValueName = "CpuPriorityClass";

    /// <summary>
    /// Only a bare file name ending in ".exe" is accepted, with at most 128 characters before the
    /// extension. Separators are excluded, so an entry can never step out of its own key path.
    /// </summary>
    private static readonly Regex ExecutablePattern = new(@"^[A-Za-z0-9 ._()\-]{1,128}\.exe$", RegexOptions.CultureInvariant);

    private readonly IfeoPerfOptionsAction _action;
    private readonly IRegistry _registry;
    private readonly IUserContext _user;
    private readonly IReadOnlyList<string> _executables;
    private readonly uint? _priority;

    public IfeoPerfOptionsPrimitive(
        IfeoPerfOptionsAction action, IRegistry registry, IUserContext user,
        IReadOnlyList<string>? executables, uint? priority, bool fromSnapshot = false)
    {
        _action = action;
        _registry = registry;
        _user = user;
        // A null list becomes empty so that Read and the guard request never see null; the null
        // case is still reported as Unavailable below.
        _executables = executables ?? Array.Empty<string>();
        _priority = priority;
        // Representative for the catalog: the first executable (when known) and
        // the configured priority.
        GuardRequest = Request(_executables.FirstOrDefault() ?? "game.exe", priority);

        // A snapshot-built instance may have an empty list and no priority, because it exists only
        // to restore. A fresh action needs both.
        if (executables is null || (!fromSnapshot && executables.Count == 0))
        {
            Unavailable = new Reason(ReasonCode.ParameterRequired, action.ExecutablesParameter);
            return;
        }

        if (!fromSnapshot && priority is null)
        {
            Unavailable = new Reason(ReasonCode.ParameterRequired, action.PriorityParameter);
            return;
        }

        foreach (var exe in _executables)
        {
            if (!ExecutablePattern.IsMatch(exe))
            {
                Unavailable = new Reason(ReasonCode.ParameterInvalid, action.ExecutablesParameter, exe);
                return;
            }
            // The guardrail rules decide which executables the action refuses --
            // not a hardcoded list here. Each exe is checked with the exact
            // request this primitive would issue for it.
            var guard = GuardrailRules.Evaluate(Request(exe, fromSnapshot ? null : priority));
            if (!guard.Allowed)
            {
                Unavailable = new Reason(ReasonCode.GuardrailDenied, guard.RuleId, guard.Message);
                // The denied executable's request replaces the representative one, so the catalog
                // shows what was refused.
                GuardRequest = Request(exe, fromSnapshot ? null : priority);
                return;
            }
        }
    }

    public ActionDefinition Definition => _action;

    public string Target => "ifeo:perfoptions";

    public Reason? Unavailable { get; }

    public GuardRequest GuardRequest { get; }

    /// <summary>
    /// Maps the plan's choice parameter to a CpuPriorityClass value
    /// (3 = High, 6 = Above Normal); null for anything else.
    /// </summary>
    public static uint? ParsePriority(string? parameter) => parameter switch
    {
        "High" => 3u,
        "AboveNormal" => 6u,
        _ => null,
    };

    public static IReadOnlyList<string>? ParseExecutables(string? parameter)
    {
        if (parameter is null)
        {
            return null;
        }
        // One executable per line, with blank lines dropped and case-insensitive duplicates
        // removed. For example, "Game.exe\n\ngame.exe \nlauncher.exe" gives [Game.exe,
        // launcher.exe].
        return parameter.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public PrimitiveState Read()
    {
        var entries = new List<IfeoEntry>();
        entries.AddRange(_executables.Select(exe =>
        {
            var key = Key(exe);
            var keyExists = _registry.KeyExists(key.Key);
            var value = keyExists ? _registry.GetValue(key.Key, ValueName) : null;
            var exists = value is not null;
            // The first missing key is noted only when the PerfOptions key is absent, so Restore
            // can later remove exactly the keys that applying created.
            return new IfeoEntry(exe, new RegistryValueState(keyExists, exists, value, keyExists ? null : key.FirstMissingKey()));
        }));

        return new IfeoState(entries);
    }

    public bool CanApply(PrimitiveState current) => ((IfeoState)current).Entries.Count > 0;

    public bool IsTargetGone(PrimitiveState current) => false; // the executable list never disappears on its own

    public bool IsSatisfied(PrimitiveState current)
    {
        // With no priority configured nothing counts as satisfied, so a snapshot-only instance
        // never reports success.
        if (_priority is not { } wanted)
        {
            return false;
        }

        // The value must be a DWORD whose text equals the priority; a string "3" does not count.
        return ((IfeoState)current).Entries.All(e => e.Value.Data is { Kind: RegistryKind.DWord } d
            && d.Text == wanted.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Executables are compared case-insensitively, in the configured order.
    /// </summary>
    public bool Matches(PrimitiveState a, PrimitiveState b) =>
        ((IfeoState)a).Entries.Select(e => (e.Executable.ToLowerInvariant(), e.Value.ValueExists, e.Value.Data))
            .SequenceEqual(((IfeoState)b).Entries.Select(e => (e.Executable.ToLowerInvariant(), e.Value.ValueExists, e.Value.Data)));

    public PrimitiveState Apply(PrimitiveState current)
    {
        if (_priority is not { } priority)
        {
            throw new InvalidOperationException("No priority to apply.");
        }

        var data = RegistryData.DWord(priority);
        foreach (var entry in ((IfeoState)current).Entries)
        {
            // Exceptions deliberately propagate: a denied write must halt the run.
            _registry.SetValue(Key(entry.Executable).Key, ValueName, data);
        }

        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        foreach (var entry in ((IfeoState)snapshot).Entries)
        {
            var key = Key(entry.Executable);
            if (entry.Value.ValueExists)
            {
                _registry.SetValue(key.Key, ValueName, entry.Value.Data!);
            }
            else
            {
                _registry.DeleteValue(key.Key, ValueName);
                // Keys are removed only if they were absent before applying, so keys that existed
                // earlier are kept.
                if (!entry.Value.KeyExists && entry.Value.FirstMissingKey is not null)
                {
                    key.DeleteCreatedKeys(entry.Value.FirstMissingKey);
                }
            }
        }

        return Read();
    }

    public string Describe(PrimitiveState state) =>
        string.Join(", ", ((IfeoState)state).Entries.Select(e => $"{e.Executable}: {e.Value.Data?.Text ?? "(absent)"}"));

    public string DescribeDesired() => _priority?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "(absent)";

    private static GuardRequest Request(string exe, uint? priority) => new(GuardTargetKind.Registry, ValueName)
    {
        Root = "HKLM",
        // The key the ACTION targets: its own PerfOptions subkey, not the
        // Image File Execution Options root it lives under.
        Path = $@"{IfeoPath}\{exe}\PerfOptions",
        IsDelete = priority is null,
        Value = priority?.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    private RegistryKeyHelper Key(string exe) =>
        RegistryKeyHelper.Create(_registry, _user, RegistryRoot.LocalMachine, $@"{IfeoPath}\{exe}\PerfOptions", out _);
}
