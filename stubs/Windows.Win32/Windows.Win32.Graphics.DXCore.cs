/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.Graphics.DXCore: the property, state,
 * notification and preference enums and the notification callback that the hardware part's DXCore
 * COM declarations use, with the values of dxcore_interface.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.InteropServices;

namespace Windows.Win32.Graphics.DXCore
{
    internal enum DXCoreAdapterProperty : uint
    {
        InstanceLuid = 0,
        DriverVersion = 1,
        DriverDescription = 2,
        HardwareID = 3,
        KmdModelVersion = 4,
        ComputePreemptionGranularity = 5,
        GraphicsPreemptionGranularity = 6,
        DedicatedAdapterMemory = 7,
        DedicatedSystemMemory = 8,
        SharedSystemMemory = 9,
        AcgCompatible = 10,
        IsHardware = 11,
        IsIntegrated = 12,
        IsDetachable = 13,
        HardwareIDParts = 14,
        PhysicalAdapterCount = 15,
        AdapterEngineCount = 16,
        AdapterEngineName = 17,
    }

    internal enum DXCoreAdapterState : uint
    {
        IsDriverUpdateInProgress = 0,
        AdapterMemoryBudget = 1,
        AdapterMemoryUsageBytes = 2,
        AdapterMemoryUsageByProcessBytes = 3,
        AdapterEngineRunningTimeMicroseconds = 4,
        AdapterEngineRunningTimeByProcessMicroseconds = 5,
        AdapterTemperatureCelsius = 6,
        AdapterInUseProcessCount = 7,
        AdapterInUseProcessSet = 8,
        AdapterEngineFrequencyHertz = 9,
        AdapterMemoryFrequencyHertz = 10,
    }

    internal enum DXCoreNotificationType : uint
    {
        AdapterListStale = 0,
        AdapterNoLongerValid = 1,
        AdapterBudgetChange = 2,
        AdapterHardwareContentProtectionTeardown = 3,
    }

    internal enum DXCoreAdapterPreference : uint
    {
        Hardware = 0,
        MinimumPower = 1,
        HighPerformance = 2,
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal unsafe delegate void PFN_DXCORE_NOTIFICATION_CALLBACK(DXCoreNotificationType notificationType, [MarshalAs(UnmanagedType.IUnknown)] object @object, [Optional] void* context);
}
