using System.Text.RegularExpressions;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

internal sealed record QosState(IReadOnlyList<QosEntry> Entries) : PrimitiveState;

/// <summary>
/// Desired state of "native" DSCP marking: for each executable, a GPO-style QoS policy
/// (NetQosPolicy, persistent) that marks that program's outbound traffic with the configured
/// DSCP value.
///
/// GPO QoS policies are computer-wide (the interactive user cannot be scoped in). Policies
/// are owned by name prefix (<see cref="NamePrefix"/>); on revert the snapshot's policies
/// are replaced as a whole.
/// </summary>
internal sealed class QosDscpPrimitive : IActionPrimitive
{
    /// <summary>
    /// Every policy this primitive owns carries this prefix, so "game.exe" becomes "EVRAFEN -
    /// game.exe".
    /// </summary>
    public const string NamePrefix = "EVRAFEN - ";

    // Executable names only - do not broaden this gate: a policy matches every process
    // running the named file, so a wider value would misfire on same-named binaries.
    private static readonly Regex ExecutablePattern = new(@"^[A-Za-z0-9 ._()\-]{1,128}\.exe$", RegexOptions.CultureInvariant);

    private readonly QosDscpAction _action;
    private readonly IQosPolicies _qos;
    private readonly IReadOnlyList<string> _executables;

    /// <summary>
    /// fromSnapshot allows an empty list so a restore built from a recorded state with no entries
    /// stays available; a null list is never accepted.
    /// </summary>
    public QosDscpPrimitive(QosDscpAction action, IQosPolicies qos, IReadOnlyList<string>? executables, bool fromSnapshot = false)
    {
        _action = action;
        _qos = qos;
        _executables = executables ?? Array.Empty<string>();

        // Set before any check so the guard always has a request; the placeholder name covers an
        // empty list, and the first denied executable replaces it below.
        GuardRequest = Request(PolicyName(_executables.FirstOrDefault() ?? "game.exe"), action.Dscp);
        if (executables == null || (!fromSnapshot && executables.Count == 0))
        {
            Unavailable = new Reason(ReasonCode.ParameterRequired, action.ExecutablesParameter);
            return;
        }
        foreach (var exe in _executables)
        {
            // Stops at the first failing name, so one bad entry makes the whole action
            // unavailable.
            if (!ExecutablePattern.IsMatch(exe))
            {
                Unavailable = new Reason(ReasonCode.ParameterInvalid, action.ExecutablesParameter, exe);
                return;
            }
            var request = Request(PolicyName(exe), action.Dscp);
            var verdict = GuardrailRules.Evaluate(request);
            if (!verdict.Allowed)
            {
                Unavailable = new Reason(ReasonCode.GuardrailDenied, verdict.RuleId, verdict.Message);
                GuardRequest = request;
                return;
            }
        }
    }

    public ActionDefinition Definition => _action;
    public string Target => "qos:policies";
    public Reason? Unavailable { get; }
    public GuardRequest GuardRequest { get; }

    public static string PolicyName(string executable) => NamePrefix + executable;

    /// <summary>Splits the newline-separated parameter into distinct names, first occurrence kept on case-insensitive (file system) matches.</summary>
    public static IReadOnlyList<string>? ParseExecutables(string? parameter)
        => parameter is null
            ? null
            : parameter.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

    /// <summary>
    /// Yields one entry per configured executable in configured order; a missing policy is recorded
    /// with Dscp -1 and no path.
    /// </summary>
    public PrimitiveState Read()
    {
        var existing = _qos.List();
        return new QosState(_executables
            .Select(exe =>
            {
                var name = PolicyName(exe);
                var policy = existing.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                return new QosEntry(exe, policy != null, policy?.AppPath, policy?.Dscp ?? -1);
            })
            .ToList());
    }

    /// <summary>
    /// With no executables there is nothing to create, so an empty state is not applicable.
    /// </summary>
    public bool CanApply(PrimitiveState current) => ((QosState)current).Entries.Count > 0;

    public bool IsTargetGone(PrimitiveState current) => false;

    /// <summary>
    /// Also requires the policy's app path to be the bare executable name, so a same-named policy
    /// aimed at a full path counts as unsatisfied.
    /// </summary>
    public bool IsSatisfied(PrimitiveState current)
        => ((QosState)current).Entries.All(e =>
            e.Exists && e.Dscp == _action.Dscp
                && string.Equals(e.AppPath, e.Executable, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Compares entry by entry in order through Key, ignoring case and the DSCP of absent policies.
    /// </summary>
    public bool Matches(PrimitiveState a, PrimitiveState b)
        => ((QosState)a).Entries.Select(Key).SequenceEqual(((QosState)b).Entries.Select(Key));

    public PrimitiveState Apply(PrimitiveState current)
    {
        foreach (var entry in ((QosState)current).Entries)
        {
            // An existing policy of the same name is deleted first so the create below does not
            // collide with it.
            if (entry.Exists)
            {
                _qos.Delete(PolicyName(entry.Executable));
            }
            _qos.Create(PolicyName(entry.Executable), entry.Executable, _action.Dscp);
        }
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        // Full state replacement: remove each snapshot policy that exists now, then
        // recreate the ones the snapshot had.
        var existing = ((QosState)Read()).Entries;
        // Deletion uses the live read, creation uses the snapshot, so a policy added after the
        // snapshot is removed and one that existed before comes back with its old path and DSCP.
        foreach (var entry in ((QosState)snapshot).Entries)
        {
            if (existing.Any(e => e.Exists && string.Equals(e.Executable, entry.Executable, StringComparison.OrdinalIgnoreCase)))
            {
                _qos.Delete(PolicyName(entry.Executable));
            }
            if (entry.Exists && entry.AppPath != null)
            {
                _qos.Create(PolicyName(entry.Executable), entry.AppPath, entry.Dscp);
            }
        }
        return Read();
    }

    public string Describe(PrimitiveState state)
        => string.Join(", ", ((QosState)state).Entries.Select(e => e.Exists ? $"{e.Executable}: DSCP {e.Dscp}" : $"{e.Executable}: (absent)"));

    public string DescribeDesired() => $"DSCP {_action.Dscp}";

    /// <summary>
    /// Normalises case and pins absent entries to -1 so two absent records always compare equal.
    /// </summary>
    private static (string Executable, bool Exists, string? AppPath, int Dscp) Key(QosEntry e)
        => (e.Executable.ToLowerInvariant(), e.Exists, e.AppPath?.ToLowerInvariant(), e.Exists ? e.Dscp : -1);

    private static GuardRequest Request(string name, int dscp)
        => new(GuardTargetKind.QosPolicy, name) { Value = dscp.ToString(System.Globalization.CultureInfo.InvariantCulture) };
}
