/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Power: the power scheme
 * calls of powrprof (active scheme, duplicate, delete, AC/DC value indexes, friendly names), the
 * effective power mode notification, and the structs and levels of GetSystemPowerStatus and
 * CallNtPowerInformation (whose P/Invoke declarations stand in the hardware part's PInvoke file).
 * Layouts and values follow winnt.h, powersetting.h and powrprof.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Power;
using Windows.Win32.System.Registry;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        /// <summary>The GUID block returned in ActivePolicyGuid is freed with LocalFree.</summary>
        [DllImport("POWRPROF.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe WIN32_ERROR PowerGetActiveScheme(HKEY UserRootPowerKey, Guid** ActivePolicyGuid);

        [DllImport("POWRPROF.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe WIN32_ERROR PowerSetActiveScheme(HKEY UserRootPowerKey, Guid* SchemeGuid);

        /// <summary>The new scheme's GUID block is allocated by the call and freed with LocalFree.</summary>
        [DllImport("POWRPROF.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe WIN32_ERROR PowerDuplicateScheme(HKEY RootPowerKey, Guid* SourceSchemeGuid, Guid** DestinationSchemeGuid);

        [DllImport("POWRPROF.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe uint PowerDeleteScheme(HKEY RootPowerKey, Guid* SchemeGuid);

        [DllImport("POWRPROF.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe WIN32_ERROR PowerReadACValueIndex(HKEY RootPowerKey, Guid* SchemeGuid, Guid* SubGroupOfPowerSettingsGuid, Guid* PowerSettingGuid, uint* AcValueIndex);

        [DllImport("POWRPROF.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe uint PowerReadDCValueIndex(HKEY RootPowerKey, Guid* SchemeGuid, Guid* SubGroupOfPowerSettingsGuid, Guid* PowerSettingGuid, uint* DcValueIndex);

        [DllImport("POWRPROF.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe WIN32_ERROR PowerWriteACValueIndex(HKEY RootPowerKey, Guid* SchemeGuid, Guid* SubGroupOfPowerSettingsGuid, Guid* PowerSettingGuid, uint AcValueIndex);

        [DllImport("POWRPROF.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe uint PowerWriteDCValueIndex(HKEY RootPowerKey, Guid* SchemeGuid, Guid* SubGroupOfPowerSettingsGuid, Guid* PowerSettingGuid, uint DcValueIndex);

        /// <summary>
        /// With a null Buffer only BufferSize is filled, in bytes; the name is UTF-16 with its NUL.
        /// </summary>
        [DllImport("POWRPROF.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe WIN32_ERROR PowerReadFriendlyName(HKEY RootPowerKey, Guid* SchemeGuid, Guid* SubGroupOfPowerSettingsGuid, Guid* PowerSettingGuid, byte* Buffer, uint* BufferSize);

        [DllImport("POWRPROF.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe uint PowerWriteFriendlyName(HKEY RootPowerKey, Guid* SchemeGuid, Guid* SubGroupOfPowerSettingsGuid, Guid* PowerSettingGuid, byte* Buffer, uint BufferSize);

        /// <summary>
        /// Windows 10 1809 and later. The callback runs on a system thread, first with the current
        /// mode; the delegate must stay alive until unregistration.
        /// </summary>
        [DllImport("POWRPROF.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe HRESULT PowerRegisterForEffectivePowerModeNotifications(uint Version, EFFECTIVE_POWER_MODE_CALLBACK Callback, [Optional] void* Context, void** RegistrationHandle);

        [DllImport("POWRPROF.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe HRESULT PowerUnregisterFromEffectivePowerModeNotifications(void* RegistrationHandle);
    }
}

namespace Windows.Win32.System.Power
{
    /// <summary>EFFECTIVE_POWER_MODE, as reported to EFFECTIVE_POWER_MODE_CALLBACK.</summary>
    internal enum EFFECTIVE_POWER_MODE
    {
        EffectivePowerModeBatterySaver = 0,
        EffectivePowerModeBetterBattery = 1,
        EffectivePowerModeBalanced = 2,
        EffectivePowerModeHighPerformance = 3,
        EffectivePowerModeMaxPerformance = 4,
        EffectivePowerModeGameMode = 5,
        EffectivePowerModeMixedReality = 6,
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal unsafe delegate void EFFECTIVE_POWER_MODE_CALLBACK(EFFECTIVE_POWER_MODE Mode, void* Context);

    /// <summary>GetSystemPowerStatus: ACLineStatus 0 offline, 1 online, 255 unknown; BatteryFlag 128 no battery, 255 unknown.</summary>
    internal struct SYSTEM_POWER_STATUS
    {
        internal byte ACLineStatus;
        internal byte BatteryFlag;
        internal byte BatteryLifePercent;
        internal byte SystemStatusFlag;
        internal uint BatteryLifeTime;
        internal uint BatteryFullLifeTime;
    }

    /// <summary>The information levels of CallNtPowerInformation.</summary>
    internal enum POWER_INFORMATION_LEVEL
    {
        SystemPowerPolicyAc = 0,
        SystemPowerPolicyDc = 1,
        VerifySystemPolicyAc = 2,
        VerifySystemPolicyDc = 3,
        SystemPowerCapabilities = 4,
        SystemBatteryState = 5,
        SystemPowerStateHandler = 6,
        ProcessorStateHandler = 7,
        SystemPowerPolicyCurrent = 8,
        AdministratorPowerPolicy = 9,
        SystemReserveHiberFile = 10,
        ProcessorInformation = 11,
        SystemPowerInformation = 12,
    }

    internal enum SYSTEM_POWER_STATE
    {
        PowerSystemUnspecified = 0,
        PowerSystemWorking = 1,
        PowerSystemSleeping1 = 2,
        PowerSystemSleeping2 = 3,
        PowerSystemSleeping3 = 4,
        PowerSystemHibernate = 5,
        PowerSystemShutdown = 6,
        PowerSystemMaximum = 7,
    }

    internal struct BATTERY_REPORTING_SCALE
    {
        internal uint Granularity;
        internal uint Capacity;
    }

    /// <summary>SystemPowerCapabilities output (76 bytes); AoAc marks modern standby.</summary>
    internal struct SYSTEM_POWER_CAPABILITIES
    {
        internal BOOLEAN PowerButtonPresent;
        internal BOOLEAN SleepButtonPresent;
        internal BOOLEAN LidPresent;
        internal BOOLEAN SystemS1;
        internal BOOLEAN SystemS2;
        internal BOOLEAN SystemS3;
        internal BOOLEAN SystemS4;
        internal BOOLEAN SystemS5;
        internal BOOLEAN HiberFilePresent;
        internal BOOLEAN FullWake;
        internal BOOLEAN VideoDimPresent;
        internal BOOLEAN ApmPresent;
        internal BOOLEAN UpsPresent;
        internal BOOLEAN ThermalControl;
        internal BOOLEAN ProcessorThrottle;
        internal byte ProcessorMinThrottle;
        internal byte ProcessorMaxThrottle;
        internal BOOLEAN FastSystemS4;
        internal BOOLEAN Hiberboot;
        internal BOOLEAN WakeAlarmPresent;
        internal BOOLEAN AoAc;
        internal BOOLEAN DiskSpinDown;
        internal byte HiberFileType;
        internal BOOLEAN AoAcConnectivitySupported;
        internal _spare3_e__FixedBuffer spare3;
        internal BOOLEAN SystemBatteriesPresent;
        internal BOOLEAN BatteriesAreShortTerm;
        internal _BatteryScale_e__FixedBuffer BatteryScale;
        internal SYSTEM_POWER_STATE AcOnLineWake;
        internal SYSTEM_POWER_STATE SoftLidWake;
        internal SYSTEM_POWER_STATE RtcWake;
        internal SYSTEM_POWER_STATE MinDeviceWakeState;
        internal SYSTEM_POWER_STATE DefaultLowLatencyWake;

        [global::System.Runtime.CompilerServices.InlineArray(6)]
        internal struct _spare3_e__FixedBuffer
        {
            private byte _0;
        }

        [global::System.Runtime.CompilerServices.InlineArray(3)]
        internal struct _BatteryScale_e__FixedBuffer
        {
            private BATTERY_REPORTING_SCALE _0;
        }
    }
}
