using System.ComponentModel;
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using Windows.Win32;
using Windows.Win32.System.Services;

namespace EvraFen.Core.Windows;

public sealed class WindowsServiceManager : IServiceManager
{
    /// <summary>
    /// ServiceStartType is cast straight to the Win32 start type, so its values must keep that
    /// numbering. The start type is changed before the delayed flag; if the second call fails, the
    /// first change stays.
    /// </summary>
    public unsafe void SetStartType(string name, ServiceStartType startType, bool delayedAutoStart)
    {
        using CloseServiceHandleSafeHandle manager = OpenManager();
        using CloseServiceHandleSafeHandle service = PInvoke.OpenService(manager, name, 0x00000003); // SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG
        if (service.IsInvalid)
        {
            // The error is read straight after the failing call, before anything else can
            // overwrite it.
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        // Only the start type moves: binary path, account, and dependencies stay exactly as Windows has
        // them, so ``restore`` returns the machine to the state it actually had rather than a freshly
        // built one.
        if (!PInvoke.ChangeServiceConfig(
            service,
            ENUM_SERVICE_TYPE.SERVICE_NO_CHANGE,
            (SERVICE_START_TYPE)startType,
            SERVICE_ERROR.SERVICE_NO_CHANGE,
            null,
            null,
            null,
            null,
            null,
            null))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        // The delayed flag is set as well; it only applies to automatic start, so any other start type
        // clears it.
        var delayed = new SERVICE_DELAYED_AUTO_START_INFO { fDelayedAutostart = delayedAutoStart && startType == ServiceStartType.Automatic };
        // The flag is written on every call, so an earlier delayed setting never survives a change
        // away from automatic.
        if (!PInvoke.ChangeServiceConfig2W(service, SERVICE_CONFIG.SERVICE_CONFIG_DELAYED_AUTO_START_INFO, &delayed))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
    }

    private static CloseServiceHandleSafeHandle OpenManager()
    {
        CloseServiceHandleSafeHandle manager = PInvoke.OpenSCManager(null, null, 0x00000001); // SC_MANAGER_CONNECT
        if (manager.IsInvalid)
        {
            // Read before Dispose, so closing the handle cannot overwrite the error being
            // reported.
            int error = Marshal.GetLastPInvokeError();
            manager.Dispose();
            throw new Win32Exception(error);
        }

        return manager;
    }
}
