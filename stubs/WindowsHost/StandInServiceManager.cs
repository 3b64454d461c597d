// Stand-in for the Windows service control manager: the installed services with their start type,
// delayed automatic start and running state are kept in services.json of the stand-in folder.
using System.ComponentModel;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;

namespace EvraFen.WindowsHost;

/// <summary>
/// A service exists once stored; changing a service that does not exist fails as the service
/// control manager does (ERROR_SERVICE_DOES_NOT_EXIST).
/// </summary>
public sealed class StandInServiceManager(StandInFolder folder) : IServiceManager
{
    private const string File = "services.json";
    private const int ServiceDoesNotExist = 1060;

    public ServiceConfig? Query(string name) => folder.ReadMap<ServiceConfig>(File).GetValueOrDefault(name);

    public void SetStartType(string name, ServiceStartType startType, bool delayedAutoStart)
    {
        var services = folder.ReadMap<ServiceConfig>(File);
        if (!services.TryGetValue(name, out var current))
        {
            throw new Win32Exception(ServiceDoesNotExist, $"The service {name} does not exist.");
        }

        // The delayed flag only holds for an automatic start, as the service control manager keeps it.
        services[name] = current with { StartType = startType, DelayedAutoStart = startType == ServiceStartType.Automatic && delayedAutoStart };
        folder.Write(File, services);
    }

    /// <summary>How many stored services are running.</summary>
    public int Running() => folder.ReadMap<ServiceConfig>(File).Values.Count(s => s.Running);
}
