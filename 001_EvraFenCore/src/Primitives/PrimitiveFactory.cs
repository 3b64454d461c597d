/*
 * Maps each action definition type to its primitive, wiring in the system services it needs and
 * parsing any user parameters for it. Create is the path for a fresh apply. Rebind is used when
 * replaying a journal entry: it first tries snapshot-driven construction, so the rebuilt primitive
 * targets the interfaces, items or executables recorded at that time, and otherwise falls back to
 * Create. In both cases Rebind compares the result's Target with the journal target and refuses a
 * mismatch with JournalIntegrityException.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.Core.Primitives;

/// <summary>
/// Builds the primitive behind an action. Create binds the action with the parameters chosen for it;
/// Rebind binds one recovered from the journal, to the target it bound when first applied, so
/// restore calls operate on the same target.
/// </summary>
internal sealed class PrimitiveFactory(SystemServices services)
{
    /// <summary>
    /// A shared empty map, so lookups by parameter name return null instead of needing a null check
    /// on the dictionary itself.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoParameters = new Dictionary<string, string>();

    /// <summary>
    /// The parameters argument is optional; Rebind's fallback calls this without any.
    /// </summary>
    public IActionPrimitive Create(ActionDefinition action,
        IReadOnlyDictionary<string, string>? parameters = null)
    {
        // With no parameters, every GetValueOrDefault below returns null, and each primitive
        // decides whether that counts as missing input. DnsServersPrimitive, for example, then
        // reports ParameterRequired.
        parameters ??= NoParameters;

        // A PowerSettingAction without a fixed scheme binds to whichever plan is active at this
        // moment, and that plan's GUID becomes part of Target. A NetAdapterPropertyAction gets
        // null for its third argument. An unlisted action type throws NotSupportedException.
        return action switch
        {
            RegistryValueAction a => new RegistryValuePrimitive(a, services.Registry, services.User),
            RegistryListTokenAction a => new RegistryListTokenPrimitive(a, services.Registry, services.User),
            SystemParametersAction a => new SystemParametersPrimitive(a, services.SystemParameters, services.User),
            SystemParametersFlagsAction a => new SystemParametersFlagsPrimitive(a, services.SystemParameters, services.User),
            ServiceStartupAction a => new ServiceStartupPrimitive(a, services.Services),
            PowerSchemeAction a => new PowerSchemePrimitive(a, services.Power),
            PowerSettingAction a => new PowerSettingPrimitive(
                a, services.Power, a.Scheme ?? services.Power.GetActiveScheme()),
            ScheduledTaskAction a => new ScheduledTaskPrimitive(a, services.Tasks),
            DisplayRefreshMaxAction a => new DisplayRefreshPrimitive(a, services.Displays),
            NetAdapterPropertyAction a => new NetAdapterPropertyPrimitive(a, services.NetAdapters, null),
            DnsServersAction a => new DnsServersPrimitive(
                a, services.Dns, services.NetAdapters,
                parameters.GetValueOrDefault(a.ProviderParameter)),
            StartupItemsAction a => new StartupItemsPrimitive(a, services.Registry, services.User,
                StartupItemsPrimitive.ParseItems(parameters.GetValueOrDefault(a.ItemsParameter))),
            SearchExclusionsAction a => new SearchExclusionsPrimitive(
                a, services.Search, SearchExclusionsPrimitive.ParseFolders(parameters.GetValueOrDefault(a.FoldersParameter))),
            IfeoPerfOptionsAction a => new IfeoPerfOptionsPrimitive(
                a, services.Registry, services.User,
                IfeoPerfOptionsPrimitive.ParseExecutables(parameters.GetValueOrDefault(a.ExecutablesParameter)),
                IfeoPerfOptionsPrimitive.ParsePriority(parameters.GetValueOrDefault(a.PriorityParameter))),
            MemoryCompressionAction a => new MemoryCompressionPrimitive(a, services.MemoryAgent),
            GpuPreferenceAction a => new GpuPreferencePrimitive(a, services.Registry, services.User,
                GpuPreferencePrimitive.ParseExecutables(parameters.GetValueOrDefault(a.ExecutablesParameter))),
            BcdElementAction a => new BcdPrimitive(a, services.Bcd, services.BitLocker),
            AppxPackageAction a => new AppxPackagePrimitive(a, services.Packages),
            AgentLogonTaskAction a => new AgentTaskPrimitive(a, services.AgentTask, services.User),
            DeviceInterruptAction a => new DeviceInterruptPrimitive(a, services.Devices, services.Registry, services.User),
            QosDscpAction a => new QosDscpPrimitive(
                a, services.Qos, QosDscpPrimitive.ParseExecutables(parameters.GetValueOrDefault(a.ExecutablesParameter))),
            _ => throw new NotSupportedException($"Unsupported action type {action.GetType().Name}.")
        };
    }

    /// <summary>
    /// Reconstructs the primitive an action was applied through, for restore and cut-through.
    /// Actions bound to an enumerated target set are rebuilt from the snapshot's entries; a power
    /// setting without a fixed plan takes its plan from the journal target. The result is validated
    /// against the journal's recorded target.
    /// </summary>
    public IActionPrimitive Rebind(ActionDefinition action, string journalTarget, PrimitiveState? snapshot = null)
    {
        // Each snapshot arm applies only when the snapshot has the matching state type. With no
        // snapshot, or a different type, the action falls through to Create without parameters.
        // The DNS arm passes a null provider with the recorded interface list, which
        // DnsServersPrimitive treats as available, so restore works without knowing the chosen
        // provider. A power setting with a fixed scheme also falls through, because its arm
        // requires Scheme to be null.
        IActionPrimitive primitive = action switch
        {
            PowerSettingAction a when a.Scheme is null => new PowerSettingPrimitive(
                a, services.Power, ParseSchemeFromTarget(journalTarget)),
            NetAdapterPropertyAction a when snapshot is NetPropertyState state =>
                new NetAdapterPropertyPrimitive(a, services.NetAdapters,
                    [.. state.Entries.Select(e => e.ClassInstance)]),
            DnsServersAction a when snapshot is DnsState state =>
                new DnsServersPrimitive(a, services.Dns, services.NetAdapters, null,
                    [.. state.Entries.Select(e => e.InterfaceGuid)]),
            StartupItemsAction a when snapshot is StartupState state =>
                new StartupItemsPrimitive(a, services.Registry, services.User,
                    [.. state.Entries.Select(e => (e.Location, e.Name))], fromSnapshot: true),
            SearchExclusionsAction a when snapshot is SearchState state =>
                new SearchExclusionsPrimitive(a, services.Search,
                    [.. state.Entries.Select(e => e.Folder)]),
            IfeoPerfOptionsAction a when snapshot is IfeoState state =>
                new IfeoPerfOptionsPrimitive(a, services.Registry, services.User,
                    [.. state.Entries.Select(e => e.Executable)], priority: null, fromSnapshot: true),
            GpuPreferenceAction a when snapshot is GpuPreferenceState state =>
                new GpuPreferencePrimitive(a, services.Registry, services.User,
                    [.. state.Entries.Select(e => e.Executable)], fromSnapshot: true),
            QosDscpAction a when snapshot is QosState state =>
                new QosDscpPrimitive(a, services.Qos, [.. state.Entries.Select(e => e.Executable)],
                    fromSnapshot: true),
            DeviceInterruptAction a when snapshot is DeviceInterruptState state =>
                new DeviceInterruptPrimitive(a, services.Devices, services.Registry, services.User,
                    [.. state.Entries.Select(e => (e.InstanceId, e.Description))]),
            _ => Create(action)
        };

        // The comparison ignores case. A power setting rebound from a parsed scheme reproduces the
        // same scheme/subgroup/setting/side string, but an action whose subgroup, setting or side
        // differs from what was recorded produces a different target, and the rebind stops here.
        if (!string.Equals(primitive.Target, journalTarget, StringComparison.OrdinalIgnoreCase))
            throw new JournalIntegrityException(
                $"Journal target '{journalTarget}' does not match the catalog action target '{primitive.Target}'.");

        // Reaching this point means the rebuilt primitive names the same target that was
        // journaled, so Restore acts on what Apply changed.
        return primitive;
    }

    /// <summary>The scheme guid from a "pwr:{scheme}/{subgroup}/{setting}/{side}" target.</summary>
    private static Guid ParseSchemeFromTarget(string target)
    {
        // In the target format produced by PowerSettingPrimitive.FormatTarget, the first slash
        // ends the scheme GUID.
        int slash = target.IndexOf('/', System.StringComparison.Ordinal);
        // The scheme is the text between the "pwr:" prefix and the first slash, parsed in D format
        // (hyphenated, no braces) to match FormatTarget's {scheme:D}. The prefix check runs first,
        // so the slice is only taken once the prefix is known to be present and the slash lies
        // after it.
        if (target.StartsWith("pwr:", System.StringComparison.OrdinalIgnoreCase) && slash >= 0 &&
            Guid.TryParseExact(target["pwr:".Length..slash], "D", out Guid scheme))
            return scheme;
        // A missing prefix, a missing slash and an unparseable GUID all end here, so a corrupted
        // journal target stops the rebind instead of binding some other plan.
        throw new JournalIntegrityException($"Malformed power setting target '{target}'.");
    }
}
