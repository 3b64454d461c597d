/*
 * Lists the graphics adapters DXCore reports as D3D11-capable, with their identity, memory, driver
 * version and WDDM model, and joins each to its present display device for the PnP instance id,
 * the driver date and the PCI interrupt support bits. Properties an adapter does not expose stay
 * unset; the hardware-scheduling flags are not read here and stay null.
 */
using System.Buffers.Binary;
using System.Globalization;
using EvraFen.Core.Model;
using EvraFen.Hardware.Native;
using Windows.Win32;
using Windows.Win32.Graphics.DXCore;

namespace EvraFen.Hardware.Detection;

/// <summary>
/// GPUs through the DXCore adapter factory.
/// </summary>
internal static class GpuDetector
{
    public static IReadOnlyList<GpuInfo> Detect(ICollection<DetectionIssue> issues)
    {
        PInvoke.DXCoreCreateAdapterFactory(out IDXCoreAdapterFactory factory).ThrowOnFailure();
        factory.CreateAdapterList([PInvoke.DXCORE_ADAPTER_ATTRIBUTE_D3D11_GRAPHICS], out IDXCoreAdapterList list);
        var displays = PlatformDetector.Safe(issues, "gpus.devices",
            () => NativeReads.PresentDevicesOfClass(PInvoke.GUID_DEVCLASS_DISPLAY)) ?? [];

        var gpus = new List<GpuInfo>();
        for (uint index = 0; index < list.GetAdapterCount(); index++)
        {
            list.GetAdapter(index, out IDXCoreAdapter adapter);
            var id = Bytes(adapter, DXCoreAdapterProperty.HardwareID);
            ushort vendor = id is { Length: >= 16 } ? (ushort)BinaryPrimitives.ReadUInt32LittleEndian(id) : (ushort)0;
            ushort device = id is { Length: >= 16 } ? (ushort)BinaryPrimitives.ReadUInt32LittleEndian(id.AsSpan(4)) : (ushort)0;
            uint subSys = id is { Length: >= 16 } ? BinaryPrimitives.ReadUInt32LittleEndian(id.AsSpan(8)) : 0;
            // The display device with the same vendor, device and subsystem ids is this adapter's node.
            var pnp = displays.FirstOrDefault(instance =>
                instance.Contains($"VEN_{vendor:X4}&DEV_{device:X4}&SUBSYS_{subSys:X8}", StringComparison.OrdinalIgnoreCase));
            var luid = Bytes(adapter, DXCoreAdapterProperty.InstanceLuid);
            var version = Bytes(adapter, DXCoreAdapterProperty.DriverVersion);

            gpus.Add(new GpuInfo
            {
                Name = Bytes(adapter, DXCoreAdapterProperty.DriverDescription) is { } name
                    ? System.Text.Encoding.UTF8.GetString(name).TrimEnd('\0')
                    : "?",
                VendorId = vendor,
                DeviceId = device,
                SubSysId = subSys,
                Vendor = vendor switch
                {
                    0x10DE => GpuVendor.Nvidia,
                    0x1002 or 0x1022 => GpuVendor.Amd,
                    0x8086 => GpuVendor.Intel,
                    _ => null,
                },
                DedicatedMemoryBytes = Bytes(adapter, DXCoreAdapterProperty.DedicatedAdapterMemory) is { Length: >= 8 } memory
                    ? BinaryPrimitives.ReadUInt64LittleEndian(memory)
                    : 0,
                // LUID: the high part, then the low part.
                Luid = luid is { Length: >= 8 }
                    ? string.Create(CultureInfo.InvariantCulture,
                        $"{BinaryPrimitives.ReadInt32LittleEndian(luid.AsSpan(4)):X8}{BinaryPrimitives.ReadUInt32LittleEndian(luid):X8}")
                    : null,
                IsSoftware = Bytes(adapter, DXCoreAdapterProperty.IsHardware) is [0, ..],
                IsIntegrated = Bytes(adapter, DXCoreAdapterProperty.IsIntegrated) is [var integrated, ..] ? integrated != 0 : null,
                // Four 16-bit parts, most significant first: 31.0.15.3623.
                DriverVersion = version is { Length: >= 8 } && BinaryPrimitives.ReadUInt64LittleEndian(version) is var v
                    ? string.Create(CultureInfo.InvariantCulture, $"{v >> 48}.{(v >> 32) & 0xFFFF}.{(v >> 16) & 0xFFFF}.{v & 0xFFFF}")
                    : null,
                WddmVersion = Bytes(adapter, DXCoreAdapterProperty.KmdModelVersion) is { Length: >= 4 } model
                    ? BinaryPrimitives.ReadInt32LittleEndian(model)
                    : null,
                PnpInstanceId = pnp,
                DriverDate = pnp is null ? null : NativeReads.ReadDeviceFileTime(pnp, Key(PInvoke.DEVPKEY_Device_DriverDate)),
                InterruptSupport = pnp is not null && NativeReads.ReadDeviceUInt32(pnp, Key(PInvoke.DEVPKEY_PciDevice_InterruptSupport)) is { } bits
                    ? (int)bits
                    : null,
            });
        }
        return gpus;
    }

    /// <summary>A property's raw bytes, or null when the adapter does not expose it.</summary>
    private static byte[]? Bytes(IDXCoreAdapter adapter, DXCoreAdapterProperty property)
    {
        if (!adapter.IsPropertySupported(property))
            return null;
        adapter.GetPropertySize(property, out nuint size);
        var buffer = new byte[(int)size];
        adapter.GetProperty(property, buffer);
        return buffer;
    }

    private static NativeReads.DevPropKey Key(Windows.Win32.Foundation.DEVPROPKEY key) =>
        new() { FormatId = key.fmtid, PropertyId = key.pid };
}
