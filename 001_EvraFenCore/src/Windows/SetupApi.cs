/*
 * The present devices of one setup class through setupapi: a device information set that is
 * destroyed on Dispose, its devices in enumeration order, one string registry property of a device
 * (such as SPDRP_DRIVER), and the property-change restart that stops and starts a device so its
 * driver reads its settings again. The restart needs elevation and throws the Win32 error
 * otherwise.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Foundation;

namespace EvraFen.Core.Windows;

internal static class SetupApi
{
    /// <summary>The network adapter setup class, {4d36e972-e325-11ce-bfc1-08002be10318}.</summary>
    internal static Guid NetClass => PInvoke.GUID_DEVCLASS_NET;

    /// <summary>An open device information set; disposing it destroys the set.</summary>
    internal sealed class DeviceInfoSet(SetupDiDestroyDeviceInfoListSafeHandle handle) : IDisposable
    {
        internal SetupDiDestroyDeviceInfoListSafeHandle Handle { get; } = handle;

        public void Dispose() => Handle.Dispose();
    }

    /// <summary>One device of a set, valid while the set is open.</summary>
    internal readonly struct DevInfoData(SP_DEVINFO_DATA native)
    {
        internal SP_DEVINFO_DATA Native { get; } = native;
    }

    /// <summary>The devices of the class that are present now; removed devices are left out.</summary>
    internal static DeviceInfoSet PresentDevices(Guid classGuid)
    {
        var handle = PInvoke.SetupDiGetClassDevs(classGuid, null, HWND.Null, SETUP_DI_GET_CLASS_DEVS_FLAGS.DIGCF_PRESENT);
        if (handle.IsInvalid)
        {
            // Read before Dispose, so closing the handle cannot overwrite it.
            int error = Marshal.GetLastPInvokeError();
            handle.Dispose();
            throw new Win32Exception(error);
        }
        return new DeviceInfoSet(handle);
    }

    /// <summary>Ends at the first index the set does not fill, normally past its last device.</summary>
    internal static IEnumerable<DevInfoData> Devices(DeviceInfoSet set)
    {
        for (uint index = 0; TryDevice(set, index, out var data); index++)
        {
            yield return new DevInfoData(data);
        }
    }

    /// <summary>
    /// The property as text without its terminating NUL; null when the device does not have it.
    /// </summary>
    internal static unsafe string? StringProperty(DeviceInfoSet set, DevInfoData device, SETUP_DI_REGISTRY_PROPERTY property)
    {
        var data = device.Native;
        uint required = 0;
        // The first call only reports the size in bytes; its buffer-too-small failure is expected.
        PInvoke.SetupDiGetDeviceRegistryProperty(set.Handle, &data, property, null, null, 0, &required);
        if (required == 0)
        {
            return null;
        }
        var buffer = new byte[required];
        fixed (byte* bytes = buffer)
        {
            if (!PInvoke.SetupDiGetDeviceRegistryProperty(set.Handle, &data, property, null, bytes, required, &required))
            {
                return null;
            }
        }
        return Encoding.Unicode.GetString(buffer, 0, (int)required).TrimEnd('\0');
    }

    /// <summary>
    /// DICS_PROPCHANGE through the class installer: the device is stopped and started again in the
    /// current hardware profile.
    /// </summary>
    internal static unsafe void RestartDevice(DeviceInfoSet set, DevInfoData device)
    {
        var data = device.Native;
        var parameters = new SP_PROPCHANGE_PARAMS
        {
            ClassInstallHeader = new SP_CLASSINSTALL_HEADER
            {
                cbSize = (uint)sizeof(SP_CLASSINSTALL_HEADER),
                InstallFunction = DI_FUNCTION.DIF_PROPERTYCHANGE,
            },
            StateChange = SETUP_DI_STATE_CHANGE.DICS_PROPCHANGE,
            Scope = SETUP_DI_PROPERTY_CHANGE_SCOPE.DICS_FLAG_CONFIGSPECIFIC,
            HwProfile = 0,
        };
        if (!PInvoke.SetupDiSetClassInstallParams(set.Handle, &data, &parameters.ClassInstallHeader, (uint)sizeof(SP_PROPCHANGE_PARAMS))
            || !PInvoke.SetupDiCallClassInstaller(DI_FUNCTION.DIF_PROPERTYCHANGE, set.Handle, &data))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
    }

    private static unsafe bool TryDevice(DeviceInfoSet set, uint index, out SP_DEVINFO_DATA data)
    {
        data = new SP_DEVINFO_DATA { cbSize = (uint)sizeof(SP_DEVINFO_DATA) };
        fixed (SP_DEVINFO_DATA* pointer = &data)
        {
            return PInvoke.SetupDiEnumDeviceInfo(set.Handle, index, pointer);
        }
    }
}
