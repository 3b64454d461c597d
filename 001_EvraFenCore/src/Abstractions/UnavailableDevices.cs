/*
 * Provides one object that answers for the display, network adapter, DNS, guided-check,
 * search-scope, restore-point, device, memory, boot-store, BitLocker, package, agent-task,
 * process, timer and QoS ports when they cannot be used. Most queries answer with an empty list,
 * null, false or an "unavailable" result, so callers get "no information" instead of an error.
 * Operations that would change something throw NotSupportedException, so a caller fails loudly
 * instead of believing a change happened. Two members break that pattern: the boot-store read
 * throws, and Watch throws UnauthorizedAccessException.
 */
using EvraFen.Core.Model;

namespace EvraFen.Core.Abstractions;

/// <summary>
/// Stand-in for adapters that are not available: it reports &quot;no information&quot;
/// and not-supported operations.
/// </summary>
internal sealed class UnavailableDevices :
    IDisplayManager, INetAdapterSettings, IDnsSettings,
    IGuidedChecks, ISearchScope, IRestorePoints, IDeviceManager, IMemoryAgent, IBcdStore, IBitLocker,
    IPackageManager, IAgentTask, IProcessMonitor, IMemoryLists, ITimerResolution, IQosPolicies, IProcessTable
{
    /// <summary>
    /// A single shared instance is enough because the class holds no state; every member only
    /// returns a constant or throws.
    /// </summary>
    public static UnavailableDevices Instance { get; } = new();
    public AgentExecutable? Executable => null;
    /// <summary>
    /// Members prefixed with an interface name (these three, Sample and End below, and
    /// IBcdStore.Available) can only be called through that interface; public members with the same
    /// name but a different signature, such as Restore(string, SearchScopeRule?) or Delete(uint),
    /// serve other ports.
    /// </summary>
    AgentTaskInfo? IAgentTask.Read() => null;
    public void Register(string userSid) => throw new NotSupportedException();
    void IAgentTask.Restore(string xml) => throw new NotSupportedException();
    void IAgentTask.Delete() => throw new NotSupportedException();
    public IReadOnlyList<RunningProcess> Running() => Array.Empty<RunningProcess>();
    IReadOnlyList<ProcessSample> IProcessTable.Sample() => Array.Empty<ProcessSample>();
    ProcessEndOutcome IProcessTable.End(uint id, long createTime) => throw new NotSupportedException();
    /// <summary>
    /// Starting a watch throws UnauthorizedAccessException rather than NotSupportedException, so a
    /// handler written only for NotSupportedException will not catch it.
    /// </summary>
    public IDisposable Watch(Action<ProcessEvent> onEvent) =>
        throw new UnauthorizedAccessException("No process monitor.");
    public ulong? FreeBytes() => null;
    public MemorySnapshot? Snapshot() => null;
    public TimerResolution? Query() => null;
    public uint Request(uint period, bool set) => throw new NotSupportedException();
    public IReadOnlyList<QosPolicyEntry> List() => Array.Empty<QosPolicyEntry>();
    public void Create(string name, string appPath, int dscp) => throw new NotSupportedException();
    public void Delete(string name) => throw new NotSupportedException();
    public void PurgeStandby() => throw new NotSupportedException();

    public IReadOnlyList<DisplayModeEntry> GetDisplays() => Array.Empty<DisplayModeEntry>();
    public void SetRefresh(string deviceName, uint width, uint height, uint bitsPerPixel, uint hz) =>
        throw new NotSupportedException();
    public IReadOnlyList<DisplayModeOption> GetModes(string deviceName) =>
        Array.Empty<DisplayModeOption>();
    public void SetMode(string deviceName, DisplayModeOption mode) => throw new NotSupportedException();
    public IReadOnlyList<NetAdapterEntry> PhysicalAdapters() => Array.Empty<NetAdapterEntry>();
    public EvraFen.Core.Model.NetKeywordInfo? ReadKeyword(string classInstance, string keyword) => null;
    public string? ReadValue(string classInstance, string keyword) => null;
    public void WriteValue(string classInstance, string keyword, string value) => throw new NotSupportedException();
    public void Restart(string classInstance) => throw new NotSupportedException();
    /// <summary>
    /// Returns two empty strings rather than null, because the DnsServers result is not nullable.
    /// </summary>
    public DnsServers Read(string interfaceGuid) => new(string.Empty, string.Empty);
    public void Write(string interfaceGuid, DnsServers servers) => throw new NotSupportedException();
    public bool? IsDone(string detector) => null;
    /// <summary>
    /// This public Available answers for ISearchScope; IBcdStore gets its own explicit false
    /// further down.
    /// </summary>
    public bool Available => false;
    public bool IsIndexed(string folder) => false;
    public SearchScopeRule? UserRule(string folder) => null;
    public void Exclude(string folder) => throw new NotSupportedException();
    public void Restore(string folder, SearchScopeRule? original) => throw new NotSupportedException();
    public IReadOnlyList<PciDeviceEntry> Devices(DeviceKind kind) => Array.Empty<PciDeviceEntry>();
    public bool? SystemDiskOnUsb() => null;
    public bool? MemoryCompression() => null;
    bool IBcdStore.Available => false;
    /// <summary>
    /// Reading a boot-store element throws even though IBcdStore.Available is false, so a caller
    /// must check Available before calling Read.
    /// </summary>
    public BcdValue? Read(uint elementType) => throw new NotSupportedException();
    public void Delete(uint elementType) => throw new NotSupportedException();
    public void Write(uint elementType, BcdValue value) => throw new NotSupportedException();
    /// <summary>
    /// Both parts of the BitLocker status are left null.
    /// </summary>
    public BitLockerStatus SystemDrive() => new(null, null);
    public IReadOnlyList<AppxPackageEntry> Installed(string familyName) => Array.Empty<AppxPackageEntry>();
    public bool IsProvisioned(string familyName) => false;
    public void RemoveForAllUsers(string packageFullName) => throw new NotSupportedException();
    public void Deprovision(string familyName) => throw new NotSupportedException();
    public void SuspendForOneReboot() => throw new NotSupportedException();
    public void SetMemoryCompression(bool enabled) => throw new NotSupportedException();
    /// <summary>
    /// Readable: false separates "history could not be read" from a readable history that has no
    /// restore point.
    /// </summary>
    public RestorePointQuery Latest() => new(Readable: false, Latest: null);
    /// <summary>
    /// No restore point is attempted. The out parameter still has to be assigned, so detail is
    /// null, and the outcome is Unavailable rather than Failed or Disabled.
    /// </summary>
    public RestorePointOutcome Create(string description, out string? detail)
    {
        detail = null;
        return RestorePointOutcome.Unavailable;
    }
}
