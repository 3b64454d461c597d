using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// "Physical ethernet adapters: Energy Efficient Ethernet off" and similar
/// advanced driver properties, one keyword per action.
///
/// Binding is by the DRIVER's intrinsic capability (the keyword exists and
/// accepts the configured value), never by description strings -- unless the
/// caller passes an already-chosen set of adapter instances, which is then
/// used as is.
/// </summary>
internal sealed class NetAdapterPropertyPrimitive : IActionPrimitive
{
    private readonly NetAdapterPropertyAction _action;
    private readonly INetAdapterSettings _adapters;
    private readonly IReadOnlyList<NetAdapterEntry> _bound;

    // `boundInstances` non-null: this step applies to exactly those
    // already-chosen instances instead of the capability-matched set.
    public NetAdapterPropertyPrimitive(NetAdapterPropertyAction action, INetAdapterSettings adapters, IReadOnlyList<string>? boundInstances = null)
    {
        _action = action;
        _adapters = adapters;
        var all = adapters.PhysicalAdapters();
        _bound = boundInstances is not null
            ? [.. all.Where(a => boundInstances.Contains(a.ClassInstance, StringComparer.OrdinalIgnoreCase))]
            : [.. all.Where(a => a.Kind == action.AdapterKind && Accepts(adapters.ReadKeyword(a.ClassInstance, action.Keyword)))];
        // The target identity covers adapter kind and keyword, not individual instances, so it
        // stays stable as adapters come and go.
        Target = $"nic:{action.AdapterKind}/{action.Keyword}";
        // Representative for the catalog: the keyword under the network
        // adapter class key, with the configured value.
        GuardRequest = new GuardRequest(GuardTargetKind.Registry, action.Keyword)
        {
            Root = "HKLM",
            Path = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}",
            Value = action.Value,
        };
    }

    public ActionDefinition Definition => _action;

    public string Target { get; }

    public Reason? Unavailable => null;

    public GuardRequest GuardRequest { get; }

    /// <summary>
    /// Value is the raw configured value, which may be null. Effective is what IsSatisfied and
    /// Apply compare against the target.
    /// </summary>
    public PrimitiveState Read() => new NetPropertyState(_bound.Select(a => new NetPropertyEntry(
        a.InterfaceGuid,
        a.ClassInstance,
        _adapters.ReadValue(a.ClassInstance, _action.Keyword),
        _adapters.ReadKeyword(a.ClassInstance, _action.Keyword)?.DefaultValue)).ToArray());

    public bool CanApply(PrimitiveState current) => ((NetPropertyState)current).Entries.Count > 0;

    public bool IsTargetGone(PrimitiveState current) => ((NetPropertyState)current).Entries.Count == 0;

    public bool IsSatisfied(PrimitiveState current) =>
        ((NetPropertyState)current).Entries.All(e => string.Equals(e.Effective, _action.Value, StringComparison.Ordinal));

    /// <summary>
    /// The raw Value is compared rather than Effective, so an unset property differs from one
    /// explicitly set to its default.
    /// </summary>
    public bool Matches(PrimitiveState a, PrimitiveState b) =>
        ((NetPropertyState)a).Entries.Select(e => (e.ClassInstance, e.Value))
            .SequenceEqual(((NetPropertyState)b).Entries.Select(e => (e.ClassInstance, e.Value)));

    public PrimitiveState Apply(PrimitiveState current)
    {
        foreach (var e in ((NetPropertyState)current).Entries.Where(e => !string.Equals(e.Effective, _action.Value, StringComparison.Ordinal)))
        {
            // The adapter is restarted after each write so the driver picks up the new setting;
            // adapters already at the value are not restarted.
            _adapters.WriteValue(e.ClassInstance, _action.Keyword, _action.Value);
            _adapters.Restart(e.ClassInstance);
        }

        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        // An adapter present when applied but gone now has nothing to restore.
        var present = _adapters.PhysicalAdapters().Select(a => a.ClassInstance).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var displayed in ((NetPropertyState)snapshot).Entries.Where(e => present.Contains(e.ClassInstance)))
        {
            // Already back at the original value: neither rewrite nor restart.
            if (!string.Equals(_adapters.ReadValue(displayed.ClassInstance, _action.Keyword), displayed.Value, StringComparison.Ordinal))
            {
                // A null snapshot value is written back as is, which returns the property to its
                // unset form.
                _adapters.WriteValue(displayed.ClassInstance, _action.Keyword, displayed.Value);
                _adapters.Restart(displayed.ClassInstance);
            }
        }

        return Read();
    }

    public string Describe(PrimitiveState state) =>
        string.Join(", ", ((NetPropertyState)state).Entries.Select(e => $"{e.ClassInstance}: {e.Value ?? "(default " + e.Default + ")"}"));

    public string DescribeDesired() => $"{_action.Keyword} = {_action.Value}";

    // Membership only: an unknown keyword reads as null and is never bound.
    private bool Accepts(NetKeywordInfo? keyword) => keyword is not null
        && keyword.ValidValues.Contains(_action.Value, StringComparer.Ordinal);
}
