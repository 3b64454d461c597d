/*
 * Three action primitives, each putting one kind of system setting through the same read, check,
 * apply and restore cycle: AppX package removal, deletion of a boot-configuration element, and
 * message-signaled interrupts for PCI devices. Each Read captures a state record, and the other
 * members check or cast their state argument back to that type. Apply and Restore end with a fresh
 * Read, so callers see what the system reports after the change. BcdPrimitive and
 * DeviceInterruptPrimitive record blocking conditions in Unavailable when they are constructed,
 * and Apply checks BitLocker and protected packages again at the moment of change.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// A disposition of an AppX family on this system: any single-user install and the
/// provisioning template that re-installs it for new and reset user profiles. Removing
/// the provisioning is what keeps Windows from silently reinstalling the package.
/// Never acts on a framework or system-signed package.
/// </summary>
internal sealed class AppxPackagePrimitive : IActionPrimitive
{
    private readonly AppxPackageAction _action;
    private readonly IPackageManager _packages;

    public AppxPackagePrimitive(AppxPackageAction action, IPackageManager packages)
    {
        _action = action;
        _packages = packages;
        GuardRequest = new GuardRequest(GuardTargetKind.Appx, action.Family) { IsDelete = true };
    }

    public ActionDefinition Definition => _action;
    /// <summary>
    /// The family is lower-cased, so families that differ only in case produce one target string.
    /// </summary>
    public string Target => "appx:" + _action.Family.ToLowerInvariant();
    public Reason? Unavailable => null;
    public GuardRequest GuardRequest { get; }

    /// <summary>Where the user gets the package back, from the action itself.</summary>
    public string StoreUri => "https://apps.microsoft.com/detail/" + _action.ProductId;

    public PrimitiveState Read()
    {
        var installed = _packages.Installed(_action.Family);
        var provisioned = _packages.IsProvisioned(_action.Family);
        // If any installed entry is a framework or system-signed package, the whole family is
        // marked Protected. CanApply and Apply both refuse a Protected state.
        var shielded = installed.FirstOrDefault(p => p.IsFramework || p.SystemSigned);
        return new AppxState(installed.Count > 0, provisioned,
            installed.Select(p => p.Version).OrderBy(v => Version.TryParse(v, out var parsed) ? parsed : null).LastOrDefault(),
            shielded is not null);
    }

    /// <summary>
    /// There must be something left to remove: an install, a provisioning entry, or both.
    /// </summary>
    public bool CanApply(PrimitiveState current) => current is AppxState s
        && !s.Protected && (s.Installed || s.Provisioned);

    public bool IsTargetGone(PrimitiveState current) => false;

    public bool IsSatisfied(PrimitiveState current)
        => current is AppxState s && !s.Installed && !s.Provisioned;

    /// <summary>
    /// Only the two presence flags are compared. Version and Protected do not affect a match.
    /// </summary>
    public bool Matches(PrimitiveState a, PrimitiveState b)
        => a is AppxState x && b is AppxState y && x.Installed == y.Installed && x.Provisioned == y.Provisioned;

    public PrimitiveState Apply(PrimitiveState current)
    {
        var state = (AppxState)current;
        if (state.Protected)
            throw new InvalidOperationException(_action.Family + " is a framework or system package: never removed.");
        if (state.Provisioned) _packages.Deprovision(_action.Family);
        // The installs are queried again here instead of being taken from current, so the removal
        // covers whatever exists at this moment. ToList fixes the list before the removals change
        // what the package manager reports.
        foreach (var entry in _packages.Installed(_action.Family).ToList())
            _packages.RemoveForAllUsers(entry.FullName);
        return Read();
    }

    /// <summary>
    /// Removal is not undone here. Restore only reports the current state, and GuidedRevertUri is
    /// where the user is sent to get the package back.
    /// </summary>
    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied) => Read();

    /// <summary>The state can no longer return on its own: the user is sent to the store.</summary>
    public string GuidedRevertUri(PrimitiveState snapshot) => StoreUri;

    /// <summary>
    /// Protected is reported ahead of installed or provisioned. A state that is not an AppxState is
    /// described as "removed".
    /// </summary>
    public string Describe(PrimitiveState state) => state is AppxState s
        ? s.Protected ? "protected"
        : s.Installed ? "installed " + s.Version + (s.Provisioned ? ", provisioned" : string.Empty)
        : s.Provisioned ? "provisioned"
        : "removed"
        : "removed";

    public string DescribeDesired() => "removed";
}

/// <summary>
/// A boot-environment (BCD) element of the running system. The element is either there
/// or it is not: the configuration store holds no "use definition default" entry, so
/// removing the element is exactly what restores it. On a BitLocker-protected system
/// drive the change needs a recovery password, and protection is suspended for one
/// reboot before it.
/// </summary>
internal sealed class BcdPrimitive : IActionPrimitive
{
    /// <summary>Short element name to (element type, value shape).</summary>
    public static readonly IReadOnlyDictionary<string, (uint Type, BcdValueKind Kind)> Elements =
        new Dictionary<string, (uint, BcdValueKind)>(StringComparer.OrdinalIgnoreCase)
        {
            // Lookups are case-insensitive. The constructor throws for any element name that is
            // not listed here.
            ["useplatformclock"] = (0x260000A2u, BcdValueKind.Boolean),
            ["tscsyncpolicy"] = (0x250000A6u, BcdValueKind.Integer),
            ["x2apicpolicy"] = (0x25000055u, BcdValueKind.Integer),
            ["uselegacyapicmode"] = (0x26000054u, BcdValueKind.Boolean),
            ["numproc"] = (0x25000061u, BcdValueKind.Integer),
            ["truncatememory"] = (0x15000007u, BcdValueKind.Integer),
            ["removememory"] = (0x25000031u, BcdValueKind.Integer),
            ["increaseuserva"] = (0x25000032u, BcdValueKind.Integer),
            ["msi"] = (0x25000071u, BcdValueKind.Integer),
            ["configaccesspolicy"] = (0x25000047u, BcdValueKind.Integer),
            ["debug"] = (0x260000A0u, BcdValueKind.Boolean),
            ["bootdebug"] = (0x16000010u, BcdValueKind.Boolean),
            ["testsigning"] = (0x16000049u, BcdValueKind.Boolean),
            ["nointegritychecks"] = (0x16000048u, BcdValueKind.Boolean),
            ["disableelamdrivers"] = (0x260000E1u, BcdValueKind.Boolean),
        };

    private readonly BcdElementAction _action;
    private readonly IBcdStore _store;
    private readonly IBitLocker _bitLocker;
    private readonly uint _type;

    public BcdPrimitive(BcdElementAction action, IBcdStore store, IBitLocker bitLocker)
    {
        _action = action;
        _store = store;
        _bitLocker = bitLocker;
        GuardRequest = new GuardRequest(GuardTargetKind.Bcd, action.Element) { IsDelete = true };
        if (!Elements.TryGetValue(action.Element, out var element))
            throw new InvalidOperationException("Unknown BCD element '" + action.Element + "'.");
        _type = element.Type;

        if (!store.Available)
        {
            Unavailable = new Reason(ReasonCode.BcdUnavailable);
        }
        else
        {
            // No BitLocker status at all leaves the element available. An unknown protection state
            // gives BitLockerUnknown. A protected drive gives BitLockerNoRecovery unless
            // HasRecoveryPassword is exactly true. An unprotected drive is available.
            var status = bitLocker.SystemDrive();
            Unavailable = status is null ? null
                : status.Protected is null ? new Reason(ReasonCode.BitLockerUnknown)
                : status.Protected == true && status.HasRecoveryPassword != true ? new Reason(ReasonCode.BitLockerNoRecovery)
                : null;
        }
    }

    public ActionDefinition Definition => _action;
    public string Target => "bcd:{current}/" + _action.Element.ToLowerInvariant();
    public Reason? Unavailable { get; }
    public GuardRequest GuardRequest { get; }

    public PrimitiveState Read()
    {
        var value = _store.Read(_type);
        // Kind and Text are null when the element is missing. Restore relies on both being set
        // whenever Exists is true.
        return new BcdState(value is not null, value?.Kind, value?.Text);
    }

    public bool CanApply(PrimitiveState current) => true;
    public bool IsTargetGone(PrimitiveState current) => false;

    public bool IsSatisfied(PrimitiveState current)
    {
        var state = (BcdState)current;
        // The state is satisfied when the element is absent, or when a When list is given and the
        // current text is not in it. For example, with When = ["yes"], a text of "No" is
        // satisfied, while "YES" is not and gets deleted. Without a When list, any existing value
        // is unsatisfied.
        return !state.Exists || (_action.When is { } when
            && !when.Contains(state.Text, StringComparer.OrdinalIgnoreCase));
    }

    public bool Matches(PrimitiveState a, PrimitiveState b) => a == b;

    public PrimitiveState Apply(PrimitiveState current)
    {
        // BitLocker is checked again at apply time instead of relying on the constructor's
        // Unavailable. A null status skips both the check and the suspension.
        var status = _bitLocker.SystemDrive();
        if (status is { Protected: null })
            throw new InvalidOperationException(
                "BitLocker status of the system drive is unknown: the boot configuration is not changed.");
        if (status?.Protected == true)
        {
            if (status.HasRecoveryPassword != true)
                throw new InvalidOperationException(
                    "The system drive is protected by BitLocker without a recovery password: "
                    + "the boot configuration is not changed.");
            // If the suspend call throws, Delete is never reached.
            _bitLocker.SuspendForOneReboot();
        }
        _store.Delete(_type);
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        var snap = (BcdState)snapshot;
        // Only a snapshot in which the element existed is rewritten, with its original kind and
        // text. An absent snapshot leaves the store untouched.
        if (snap.Exists) _store.Write(_type, new BcdValue(snap.Kind!.Value, snap.Text!));
        return Read();
    }

    public string Describe(PrimitiveState state) => state is BcdState s && s.Exists ? s.Text! : "(absent)";
    public string DescribeDesired() => "(absent)";
}

/// <summary>
/// Message-signaled interrupts for the PCI devices of one kind, set through the
/// <c>MSISupported</c> value under each device's interrupt-management parameters.
/// </summary>
internal sealed class DeviceInterruptPrimitive : IActionPrimitive
{
    /// <summary>The registry value that turns message-signaled interrupts on.</summary>
    public const string ValueName = "MSISupported";
    private const string Suffix = @"Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";
    /// <summary>
    /// This mask is tested against each device's InterruptSupport; a device is capable when any of
    /// these bits is set.
    /// </summary>
    private const uint MessageSignaled = 0x6;

    private readonly DeviceInterruptAction _action;
    private readonly IRegistry _registry;
    private readonly IUserContext _user;
    private readonly IReadOnlyList<(string InstanceId, string Description)> _devices;

    public DeviceInterruptPrimitive(DeviceInterruptAction action, IDeviceManager devices, IRegistry registry, IUserContext user,
        IReadOnlyList<(string InstanceId, string Description)>? bound = null)
    {
        _action = action;
        _registry = registry;
        _user = user;
        GuardRequest = Request("PCI\\device\\instance", false);

        // When a device list is supplied, the search and both availability checks are skipped, and
        // Unavailable stays null.
        if (bound is not null) { _devices = bound; return; }

        var found = devices.Devices(action.Device).Where(d => d.InstanceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)).ToList();
        // A result of true or null from SystemDiskOnUsb both block xHCI controllers. Only a
        // definite false lets them through. When blocked, no device is kept.
        if (action.Device == DeviceKind.UsbXhci && devices.SystemDiskOnUsb() is not false)
        {
            Unavailable = new Reason(ReasonCode.SystemDiskController);
            _devices = Array.Empty<(string, string)>();
            return;
        }

        var capable = found.Where(d => d.InterruptSupport is { } bits && (bits & MessageSignaled) != 0).ToList();
        // Unavailable is set only when PCI devices exist but none is capable. With no devices at
        // all it stays null, and CanApply then refuses because Entries is empty.
        if (found.Count > 0 && capable.Count == 0)
            Unavailable = new Reason(ReasonCode.MsiUnsupported,
                string.Join(", ", found.Select(d => d.Description)));

        // The devices and their descriptions are captured now; Describe does not search for them again.
        _devices = capable.Select(d => (d.InstanceId, d.Description)).ToList();
    }

    public ActionDefinition Definition => _action;
    public string Target => $"dev:{_action.Device}/msisupported";
    public Reason? Unavailable { get; }
    public GuardRequest GuardRequest { get; }

    public PrimitiveState Read() => new DeviceInterruptState(_devices.Select(d =>
    {
        var key = Key(d.InstanceId);
        var key_exists = _registry.KeyExists(key.Key);
        // The value is read only when the key exists. When the key is missing, its first missing
        // key is recorded so Restore can remove keys that SetValue creates.
        var value = key_exists ? _registry.GetValue(key.Key, ValueName) : null;
        return new DeviceInterruptEntry(d.InstanceId, d.Description,
            new RegistryValueState(key_exists, value is not null, value, key_exists ? null : key.FirstMissingKey()));
    }).ToList());

    public bool CanApply(PrimitiveState current) => ((DeviceInterruptState)current).Entries.Count > 0;
    public bool IsTargetGone(PrimitiveState current) => false;

    /// <summary>
    /// All is true on an empty list, so zero devices counts as satisfied. Only DWORD data with text
    /// "1" qualifies; a string value of "1" does not.
    /// </summary>
    public bool IsSatisfied(PrimitiveState current) => ((DeviceInterruptState)current).Entries
        .All(e => e.Msi.Data is { Kind: RegistryKind.DWord, Text: "1" });

    /// <summary>
    /// Instance ids are compared case-insensitively, in order, together with value presence and
    /// data. Descriptions are ignored, and the same devices listed in a different order do not
    /// match.
    /// </summary>
    public bool Matches(PrimitiveState a, PrimitiveState b)
        => ((DeviceInterruptState)a).Entries.Select(e => (e.InstanceId.ToUpperInvariant(), e.Msi.ValueExists, e.Msi.Data))
            .SequenceEqual(((DeviceInterruptState)b).Entries.Select(e => (e.InstanceId.ToUpperInvariant(), e.Msi.ValueExists, e.Msi.Data)));

    public PrimitiveState Apply(PrimitiveState current)
    {
        foreach (var entry in ((DeviceInterruptState)current).Entries)
            _registry.SetValue(Key(entry.InstanceId).Key, ValueName, RegistryData.DWord(1));
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        foreach (var entry in ((DeviceInterruptState)snapshot).Entries)
        {
            var key = Key(entry.InstanceId);
            // A value that existed gets its old data back.
            if (entry.Msi.ValueExists) _registry.SetValue(key.Key, ValueName, entry.Msi.Data!);
            else
            {
                // A value that did not exist is deleted. If its key was also missing, the keys
                // from the first missing one downward are removed as well, undoing what Apply
                // created.
                _registry.DeleteValue(key.Key, ValueName);
                if (!entry.Msi.KeyExists && entry.Msi.FirstMissingKey is { } missing)
                    key.DeleteCreatedKeys(missing);
            }
        }
        return Read();
    }

    public string Describe(PrimitiveState state) => string.Join(", ",
        ((DeviceInterruptState)state).Entries.Select(e => e.Description + ": " + (e.Msi.Data?.Text ?? "(absent)")));
    public string DescribeDesired() => "1";

    /// <summary>
    /// With delete false, the guard describes a write of "1" to MSISupported under the device's
    /// interrupt properties in HKLM.
    /// </summary>
    private static GuardRequest Request(string instanceId, bool delete)
        => new(GuardTargetKind.Registry, ValueName)
        {
            Root = "HKLM",
            Path = @"SYSTEM\CurrentControlSet\Enum\" + instanceId + @"\" + Suffix,
            IsDelete = delete,
            Value = delete ? null : "1",
        };

    /// <summary>
    /// The out result of Create is discarded, and the result is dereferenced without a null check.
    /// </summary>
    private RegistryKeyHelper Key(string instanceId)
        => RegistryKeyHelper.Create(_registry, _user, RegistryRoot.LocalMachine,
            @"SYSTEM\CurrentControlSet\Enum\" + instanceId + @"\" + Suffix, out _)!;
}
