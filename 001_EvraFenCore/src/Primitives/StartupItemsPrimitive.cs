using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// Turns off the named startup entries the way the Startup page of Task Manager does: through
/// each entry's value under <c>Explorer\StartupApproved</c>, leaving the Run value or the shortcut
/// itself untouched. Restore puts back each approval value as it was, or deletes it (and the keys
/// apply created) when there was none. Built from a snapshot, the primitive only restores.
/// </summary>
internal sealed class StartupItemsPrimitive : IActionPrimitive
{
    private const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    /// <summary>Twelve bytes: 03 marks the entry disabled; no disable time is recorded.</summary>
    public const string DisabledData = "030000000000000000000000";

    /// <summary>Entries of security software, never turned off.</summary>
    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "SecurityHealth", "WindowsDefender", "Windows Defender",
    };

    private readonly StartupItemsAction _action;
    private readonly IRegistry _registry;
    private readonly IUserContext _user;
    private readonly IReadOnlyList<(StartupLocation Location, string Name)> _items;
    private readonly bool _fromSnapshot;

    public StartupItemsPrimitive(StartupItemsAction action, IRegistry registry, IUserContext user,
        IReadOnlyList<(StartupLocation Location, string Name)>? items, bool fromSnapshot = false)
    {
        _action = action;
        _registry = registry;
        _user = user;
        _items = items ?? Array.Empty<(StartupLocation, string)>();
        _fromSnapshot = fromSnapshot;
        GuardRequest = new GuardRequest(GuardTargetKind.Startup, "items") { IsDelete = fromSnapshot };

        if (items is null || (!fromSnapshot && items.Count == 0))
        {
            Unavailable = new Reason(ReasonCode.ParameterRequired, action.ItemsParameter);
            return;
        }
        foreach (var (location, name) in _items)
        {
            if (!fromSnapshot && IsProtected(name))
            {
                Unavailable = new Reason(ReasonCode.ParameterInvalid, action.ItemsParameter, name);
                return;
            }
            // A user entry needs the interactive user's hive.
            if (Key(location) is null)
            {
                Unavailable = new Reason(ReasonCode.NoInteractiveUser);
                return;
            }
        }
    }

    public ActionDefinition Definition => _action;
    public string Target => "startup:items";
    public Reason? Unavailable { get; }
    public GuardRequest GuardRequest { get; }

    /// <summary>A startup entry of security software or an anti-cheat.</summary>
    public static bool IsProtected(string name) =>
        ProtectedNames.Contains(name)
        || GuardrailRules.AntiCheatServices.Contains(name)
        || GuardrailRules.AntiCheatProcesses.Contains(name);

    /// <summary>
    /// The parameter: one <c>Location|Name</c> line per entry, as the startup page writes it.
    /// Lines without a known location or a name are dropped, and repeated entries kept once.
    /// </summary>
    public static IReadOnlyList<(StartupLocation Location, string Name)>? ParseItems(string? parameter)
    {
        if (parameter is null) return null;
        var items = new List<(StartupLocation Location, string Name)>();
        foreach (var line in parameter.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bar = line.IndexOf('|', StringComparison.Ordinal);
            if (bar > 0 && bar < line.Length - 1
                && Enum.TryParse<StartupLocation>(line[..bar], ignoreCase: false, out var location)
                && Enum.IsDefined(location)
                && !items.Any(i => i.Location == location && string.Equals(i.Name, line[(bar + 1)..], StringComparison.OrdinalIgnoreCase)))
                items.Add((location, line[(bar + 1)..]));
        }
        return items;
    }

    public PrimitiveState Read() => new StartupState(_items.Select(item =>
    {
        var key = Key(item.Location)!;
        var keyExists = _registry.KeyExists(key.Key);
        var value = keyExists ? _registry.GetValue(key.Key, item.Name) : null;
        return new StartupEntry(item.Location, item.Name,
            new RegistryValueState(keyExists, value is not null, value, keyExists ? null : key.FirstMissingKey()));
    }).ToList());

    public bool CanApply(PrimitiveState current) => ((StartupState)current).Entries.Count > 0;

    public bool IsTargetGone(PrimitiveState current) => false;

    public bool IsSatisfied(PrimitiveState current) =>
        !_fromSnapshot && ((StartupState)current).Entries.All(e => IsDisabled(e.Approved.Data));

    public bool Matches(PrimitiveState a, PrimitiveState b) =>
        ((StartupState)a).Entries.Select(e => (e.Location, e.Name.ToUpperInvariant(), e.Approved.ValueExists, e.Approved.Data))
            .SequenceEqual(((StartupState)b).Entries.Select(e => (e.Location, e.Name.ToUpperInvariant(), e.Approved.ValueExists, e.Approved.Data)));

    public PrimitiveState Apply(PrimitiveState current)
    {
        if (_fromSnapshot)
            throw new InvalidOperationException("A primitive rebound from the journal only restores.");
        foreach (var entry in ((StartupState)current).Entries.Where(e => !IsDisabled(e.Approved.Data)))
            _registry.SetValue(Key(entry.Location)!.Key, entry.Name, new RegistryData(RegistryKind.Binary, DisabledData));
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        foreach (var entry in ((StartupState)snapshot).Entries)
        {
            var key = Key(entry.Location)!;
            if (entry.Approved.ValueExists)
            {
                _registry.SetValue(key.Key, entry.Name, entry.Approved.Data!);
            }
            else
            {
                _registry.DeleteValue(key.Key, entry.Name);
                if (!entry.Approved.KeyExists && entry.Approved.FirstMissingKey is { } missing)
                    key.DeleteCreatedKeys(missing);
            }
        }
        return Read();
    }

    public string Describe(PrimitiveState state) => string.Join(", ",
        ((StartupState)state).Entries.Select(e => e.Name + ": " + (IsDisabled(e.Approved.Data) ? "disabled" : "enabled")));

    public string DescribeDesired() => "disabled";

    /// <summary>
    /// An odd first byte (03, 07...) marks a disabled entry; no value, or an even one, is enabled.
    /// </summary>
    private static bool IsDisabled(RegistryData? data) =>
        data is { Kind: RegistryKind.Binary, Text.Length: >= 2 } && (Convert.ToByte(data.Text[..2], 16) & 1) == 1;

    private RegistryKeyHelper? Key(StartupLocation location)
    {
        var (root, sub) = location switch
        {
            StartupLocation.UserRun => (RegistryRoot.CurrentUser, "Run"),
            StartupLocation.MachineRun => (RegistryRoot.LocalMachine, "Run"),
            StartupLocation.MachineRun32 => (RegistryRoot.LocalMachine, "Run32"),
            StartupLocation.UserStartupFolder => (RegistryRoot.CurrentUser, "StartupFolder"),
            StartupLocation.CommonStartupFolder => (RegistryRoot.LocalMachine, "StartupFolder"),
            _ => throw new ArgumentOutOfRangeException(nameof(location), location, null),
        };
        return RegistryKeyHelper.Create(_registry, _user, root, ApprovedPath + @"\" + sub, out _);
    }
}
