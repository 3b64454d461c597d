/*
 * Reads and sets a service's start type and its delayed automatic start flag through the service
 * control manager. Query also reports whether the service is running, and null for a name that
 * names no service. OpenManager connects with SC_MANAGER_CONNECT, and SetStartType opens the named service
 * for config query and change. It applies the start type with every other field marked no-change,
 * then writes the delayed flag. Each failing step throws a Win32Exception carrying the last error,
 * so a failure after the first change leaves the new start type in place.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Services;

namespace EvraFen.Core.Windows;

/// <summary>
/// Changes a service's start configuration only. No path into this class starts or stops a service's
/// running instance.
/// </summary>
public sealed class WindowsServiceManager : IServiceManager
{
    public unsafe ServiceConfig? Query(string name)
    {
        using var manager = OpenManager();
        using var service = PInvoke.OpenService(manager, name, PInvoke.SERVICE_QUERY_CONFIG | PInvoke.SERVICE_QUERY_STATUS);
        if (service.IsInvalid)
        {
            int error = Marshal.GetLastPInvokeError();
            if (error == (int)WIN32_ERROR.ERROR_SERVICE_DOES_NOT_EXIST)
                return null;
            throw new Win32Exception(error);
        }
        // 8 KB holds the configuration and the strings it points to, the documented maximum.
        const uint size = 8192;
        ulong* buffer = stackalloc ulong[(int)size / sizeof(ulong)];
        uint needed;
        if (!PInvoke.QueryServiceConfig(service, (QUERY_SERVICE_CONFIGW*)buffer, size, &needed))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        var config = (QUERY_SERVICE_CONFIGW*)buffer;
        SERVICE_DELAYED_AUTO_START_INFO delayed;
        if (!PInvoke.QueryServiceConfig2W(service, SERVICE_CONFIG.SERVICE_CONFIG_DELAYED_AUTO_START_INFO, (byte*)&delayed,
            (uint)sizeof(SERVICE_DELAYED_AUTO_START_INFO), &needed))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        SERVICE_STATUS status;
        if (!PInvoke.QueryServiceStatus(service, &status))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        // The start type numbers are the same on both sides, as in SetStartType.
        return new ServiceConfig((ServiceStartType)config->dwStartType, delayed.fDelayedAutostart,
            status.dwCurrentState == SERVICE_STATUS_CURRENT_STATE.SERVICE_RUNNING);
    }

    public unsafe void SetStartType(string name, ServiceStartType startType, bool delayedAutoStart)
    {
        using var manager = OpenManager();
        using var service = PInvoke.OpenService(manager, name, PInvoke.SERVICE_QUERY_CONFIG | PInvoke.SERVICE_CHANGE_CONFIG);
        if (service.IsInvalid)
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        // Changes start type only; every other setting stays as configured.
        if (!PInvoke.ChangeServiceConfig(service, ENUM_SERVICE_TYPE.SERVICE_NO_CHANGE,
            (SERVICE_START_TYPE)startType, SERVICE_ERROR.SERVICE_NO_CHANGE, (string?)null, null, null, null, null, null))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        // Delayed start is true only for Automatic with the flag set; any other start type writes
        // false, clearing an earlier delay.
        var info = new SERVICE_DELAYED_AUTO_START_INFO
        {
            fDelayedAutostart = startType == ServiceStartType.Automatic && delayedAutoStart,
        };
        if (!PInvoke.ChangeServiceConfig2W(service, SERVICE_CONFIG.SERVICE_CONFIG_DELAYED_AUTO_START_INFO, &info))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    private static CloseServiceHandleSafeHandle OpenManager()
    {
        var manager = PInvoke.OpenSCManager(null, null, PInvoke.SC_MANAGER_CONNECT);
        if (manager.IsInvalid)
        {
            // The error is read before Dispose so that closing the invalid handle cannot overwrite
            // it.
            int error = Marshal.GetLastPInvokeError();
            manager.Dispose();
            throw new Win32Exception(error);
        }
        return manager;
    }
}
