using EvraFen.Core.Model;

namespace EvraFen.Core.Abstractions;

/// <summary>
/// Read and write registry values.
/// </summary>
public interface IRegistry
{
    bool KeyExists(RegistryLocation key);

    /// <summary>
    /// The value at <paramref name="key"/>: its raw data when present, or an explicit
    /// "absent" marker for an existing key without the value or a missing key.
    /// </summary>
    RegistryData? GetValue(RegistryLocation key, string name);

    /// <summary>
    /// The data carries its own kind, so a value read with GetValue can be written back unchanged
    /// for a revert.
    /// </summary>
    void SetValue(RegistryLocation key, string name, RegistryData data);
    void DeleteValue(RegistryLocation key, string name);
    /// <summary>
    /// The return value tells whether the key was actually removed, so a revert can tell a removed
    /// key from one still holding other values.
    /// </summary>
    bool DeleteKeyIfEmpty(RegistryLocation key);
}

/// <summary>
/// Reads and sets the active Windows power scheme and its values. Schemes and
/// settings are addressed by their GUIDs.
/// </summary>
public interface IPowerManagement
{
    /// <summary>Returns the GUID of the active scheme.</summary>
    Guid GetActiveScheme();

    /// <summary>
    /// The scheme GUID is expected to exist; SchemeExists is the check for that.
    /// </summary>
    void SetActiveScheme(Guid scheme);
    bool SchemeExists(Guid scheme);
    string? GetSchemeName(Guid scheme);

    /// <summary>Duplicates an existing scheme under a new GUID and returns it.</summary>
    Guid DuplicateScheme(Guid source, string name);

    /// <summary>
    /// Removes a scheme by GUID, such as one made by DuplicateScheme.
    /// </summary>
    void DeleteScheme(Guid scheme);

    /// <summary>
    /// The AC or DC value of a single setting, or <c>null</c> when it cannot be read.
    /// </summary>
    uint? ReadValue(Guid scheme, Guid subgroup, Guid setting, PowerSide side);

    /// <summary>
    /// AC and DC are separate values. Restoring one side leaves the other as it is.
    /// </summary>
    void WriteValue(Guid scheme, Guid subgroup, Guid setting, PowerSide side, uint value);
}

/// <summary>
/// Queries installed services and changes their start type. There is no method
/// that stops, deletes or re-creates a service.
/// </summary>
public interface IServiceManager
{
    /// <summary>The current configuration, or <c>null</c> if the service does not exist.</summary>
    ServiceConfig? Query(string name);

    /// <param name="delayedAutoStart">Whether the automatic start should happen after boot.</param>
    void SetStartType(string name, ServiceStartType startType, bool delayedAutoStart);
}

/// <summary>
/// Confirms that an apply may start. Core asks; the shell says yes or no.
/// </summary>
public interface IApplyConfirmation
{
    /// <summary>
    /// False means the apply must not start. No change may be made before this returns true.
    /// </summary>
    bool Confirm(ConfirmationRequest request);
}

/// <summary>
/// Reads and toggles scheduled tasks. There is no method that runs or stops anything.
/// </summary>
public interface ITaskScheduler
{
    /// <summary>Whether the task is enabled; <c>null</c> when it does not exist.</summary>
    bool? GetEnabled(string taskPath);

    /// <summary>
    /// Only toggles the enabled flag. A task that is running is left as it is.
    /// </summary>
    void SetEnabled(string taskPath, bool enabled);
}

/// <summary>
/// Reads and writes system parameters settings. There is no method that watches
/// or logs anything.
/// </summary>
public interface ISystemParameters
{
    /// <summary>
    /// The current value, one number per part of the setting. A setting that cannot
    /// be read yields an empty list.
    /// </summary>
    IReadOnlyList<int> Get(SpiSetting setting);

    /// <summary>
    /// Expects one number per part, in the same shape that Get returns, so a saved Get result can
    /// be written back.
    /// </summary>
    void Set(SpiSetting setting, IReadOnlyList<int> values);
}

/// <summary>
/// Reads and sets the DNS servers of one network interface.
/// </summary>
public interface IDnsSettings
{
    DnsServers Read(string interfaceGuid);
    void Write(string interfaceGuid, DnsServers servers);
}

/// <summary>
/// Stores the undo journal: reads it whole, appends lines and truncates a torn tail.
/// </summary>
public interface IJournalStorage
{
    /// <summary>
    /// The storage path, used for reports. It is not an input to the other members.
    /// </summary>
    string Location { get; }

    bool Exists { get; }

    /// <summary>
    /// Returns the whole journal, so the reader can find a torn tail and give TruncateTo its byte
    /// length.
    /// </summary>
    string ReadAll();

    /// <summary>
    /// One record per line. An interrupted call can leave a partial last line, which TruncateTo
    /// later cuts off.
    /// </summary>
    void AppendLine(string line);

    /// <summary>
    /// Discards everything from <paramref name="byteLength"/> on, and flushes. Used only to
    /// drop torn bytes left by an interrupted append.
    /// </summary>
    void TruncateTo(long byteLength);
}

/// <summary>
/// Tells whether a guided step has been done by the user.
/// </summary>
public interface IGuidedChecks
{
    /// <returns> true if done, false if not, null if missing/unreadable </returns>
    bool? IsDone(string detector);
}

/// <summary>
/// Reads and writes the advanced keywords of physical network adapters, and restarts
/// an adapter so its driver picks them up.
/// </summary>
public interface INetAdapterSettings
{
    IReadOnlyList<NetAdapterEntry> PhysicalAdapters();

    /// <param name="classInstance">the adapter's class subkey name</param>
    NetKeywordInfo? ReadKeyword(string classInstance, string keyword);

    /// <summary>
    /// Null means the keyword has no stored value; writing one back is a plain WriteValue.
    /// </summary>
    string? ReadValue(string classInstance, string keyword);

    /// <summary>
    /// The new value takes effect only after Restart, which briefly drops the connection.
    /// </summary>
    void WriteValue(string classInstance, string keyword, string value);

    /// <summary>
    /// Restart the physical adapter so the driver re-reads its keywords.
    /// </summary>
    void Restart(string classInstance);
}

/// <summary>
/// Reads and changes display modes and refresh rates.
/// </summary>
public interface IDisplayManager
{
    /// <summary>The attached outputs; empty when unreadable.</summary>
    IReadOnlyList<DisplayModeEntry> GetDisplays();

    /// <summary>
    /// All four mode numbers are passed along with the refresh rate, so the resolution and depth
    /// stay as read from GetDisplays.
    /// </summary>
    void SetRefresh(string deviceName, uint width, uint height, uint bitsPerPixel, uint hz);

    /// <summary>The modes worth offering for one output; empty when unreadable.</summary>
    IReadOnlyList<DisplayModeOption> GetModes(string deviceName);

    void SetMode(string deviceName, DisplayModeOption mode);
}

public interface IAgentTask
{
    /// <summary>
    /// Null means no agent binary, so Register cannot proceed.
    /// </summary>
    AgentExecutable? Executable { get; }
    AgentTaskInfo? Read();
    void Register(string userSid);
    /// <summary>
    /// Takes XML, such as a definition saved before Register, to put the earlier task back.
    /// </summary>
    void Restore(string xml);
    void Delete();
}

public interface IBcdStore
{
    /// <summary>
    /// Read, Write and Delete may only be called when this is true.
    /// </summary>
    bool Available { get; }
    BcdValue? Read(uint elementType);
    void Delete(uint elementType);
    /// <summary>
    /// Writes a typed value, so a BcdValue from Read can be written back unchanged.
    /// </summary>
    void Write(uint elementType, BcdValue value);
}

public interface IBitLocker
{
    BitLockerStatus SystemDrive();
    /// <summary>
    /// Applies to one reboot only. Protection resumes after that reboot.
    /// </summary>
    void SuspendForOneReboot();
}

public interface IClock
{
    /// <summary>
    /// Used for time-based judgements, so they can be fixed in place when testing.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}

public interface IDeviceManager
{
    IReadOnlyList<PciDeviceEntry> Devices(DeviceKind kind);
    bool? SystemDiskOnUsb();
}

public interface IElevation
{
    bool IsElevated { get; }
}

public interface IEngineLock
{
    /// <summary>
    /// The returned handle must be disposed to release the lock for other engine runs.
    /// </summary>
    IDisposable Acquire(TimeSpan timeout);
}

public interface IMemoryAgent
{
    bool? MemoryCompression();
    void SetMemoryCompression(bool enabled);
}

/// <summary>
/// Reads free and standby memory, and can purge the standby list.
/// </summary>
public interface IMemoryLists
{
    ulong? FreeBytes();
    MemorySnapshot? Snapshot();
    void PurgeStandby();
}

public interface IPackageManager
{
    IReadOnlyList<AppxPackageEntry> Installed(string familyName);
    bool IsProvisioned(string familyName);
    void RemoveForAllUsers(string packageFullName);
    void Deprovision(string familyName);
}

public interface IProcessMonitor
{
    IReadOnlyList<RunningProcess> Running();
    /// <summary>
    /// Events arrive until the returned handle is disposed.
    /// </summary>
    IDisposable Watch(Action<ProcessEvent> onEvent);
}

public interface IQosPolicies
{
    IReadOnlyList<QosPolicyEntry> List();
    /// <summary>
    /// Named policies. Delete takes the same name to undo a Create.
    /// </summary>
    void Create(string name, string appPath, int dscp);
    void Delete(string name);
}

public interface IRestorePoints
{
    RestorePointQuery Latest();
    /// <summary>
    /// Detail is only for the message shown to the user; the outcome alone decides what happens
    /// next.
    /// </summary>
    RestorePointOutcome Create(string description, out string? detail);
}

public interface ISearchScope
{
    bool Available { get; }
    bool IsIndexed(string folder);
    SearchScopeRule? UserRule(string folder);
    void Exclude(string folder);
    /// <summary>
    /// Takes the rule captured by UserRule before Exclude, so a folder's earlier state comes back
    /// exactly.
    /// </summary>
    void Restore(string folder, SearchScopeRule? original);
}

public interface ITimerResolution
{
    TimerResolution? Query();
    /// <summary>
    /// Set true to ask for the period and false to withdraw the request. Calls should come in
    /// pairs.
    /// </summary>
    uint Request(uint period, bool set);
}

public interface ITweakLookup
{
    string Version { get; }
    IReadOnlyList<TweakDefinition> All { get; }
    /// <summary>
    /// Null for an unknown id, such as a journal entry from another catalog version.
    /// </summary>
    TweakDefinition? Find(string id);
}

public interface IUserContext
{
    string? InteractiveUserSid { get; }
    bool ProcessIsInteractiveUser { get; }
}

public interface IWritePolicy
{
    /// <summary>
    /// Each write scope is checked before any system change; the denial codes say why one was
    /// refused.
    /// </summary>
    WriteDecision Evaluate(WriteScope scope);
}

public sealed record RestorePointQuery(bool Readable, RestorePointInfo? Latest);

public sealed record SearchScopeRule(string Pattern, bool Included, uint FollowFlags);

public enum RegistryHiveRoot
{
    LocalMachine,
    Users,
}

public enum RestorePointOutcome
{
    Requested,
    Disabled,
    Failed,
    Unavailable,
}
