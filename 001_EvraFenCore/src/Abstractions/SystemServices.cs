/*
 * Bundles the service interfaces the core works against into one immutable record. The six
 * constructor parameters are required, while every other service is an init-only property
 * defaulting to the same UnavailableDevices.Instance object, so callers set only the ones they
 * supply via an object initializer or a with expression.
 */
namespace EvraFen.Core.Abstractions;

public sealed record SystemServices(
    IRegistry Registry,
    IPowerManagement Power,
    IServiceManager Services,
    ITaskScheduler Tasks,
    ISystemParameters SystemParameters,
    IUserContext User)
{
    /// <summary>
    /// That one shared default must implement every property's interface for these initializers to
    /// compile; overriding one property leaves the rest on it.
    /// </summary>
    public IDisplayManager Displays { get; init; } = UnavailableDevices.Instance;
    public INetAdapterSettings NetAdapters { get; init; } = UnavailableDevices.Instance;
    public IDnsSettings Dns { get; init; } = UnavailableDevices.Instance;
    public IGuidedChecks GuidedChecks { get; init; } = UnavailableDevices.Instance;
    public ISearchScope Search { get; init; } = UnavailableDevices.Instance;
    public IRestorePoints RestorePoints { get; init; } = UnavailableDevices.Instance;
    public IDeviceManager Devices { get; init; } = UnavailableDevices.Instance;
    public IMemoryAgent MemoryAgent { get; init; } = UnavailableDevices.Instance;

    public IBcdStore Bcd { get; init; } = UnavailableDevices.Instance;
    public IBitLocker BitLocker { get; init; } = UnavailableDevices.Instance;
    public IPackageManager Packages { get; init; } = UnavailableDevices.Instance;
    public IAgentTask AgentTask { get; init; } = UnavailableDevices.Instance;
    public IProcessMonitor Processes { get; init; } = UnavailableDevices.Instance;
    public IProcessTable ProcessTable { get; init; } = UnavailableDevices.Instance;
    public IMemoryLists MemoryLists { get; init; } = UnavailableDevices.Instance;
    public ITimerResolution Timer { get; init; } = UnavailableDevices.Instance;
    public IQosPolicies Qos { get; init; } = UnavailableDevices.Instance;
}
