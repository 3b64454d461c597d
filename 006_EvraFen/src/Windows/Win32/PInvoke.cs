/*
 * Declares native entry points for DXCore adapter factories, power and memory status, domain join
 * information, and display devices and settings. Alongside them are overloads that take managed
 * strings, spans and ref/out structs instead of pointers. Each of these overloads pins its
 * arguments with `fixed` for one call and forwards to the extern of the same name. Span lengths
 * become the size arguments, and a null string or empty span becomes a null pointer. The externs
 * load only from the system directory.
 */
#pragma warning disable 1591

namespace Windows.Win32
{
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
	internal static partial class PInvoke
	{
		#region DXCORE.dll
		/// <summary>
		/// Returns the HRESULT as a value instead of throwing. The out object is marshalled as
		/// IUnknown, and riid selects which interface the factory is returned as.
		/// </summary>
		[global::System.Runtime.InteropServices.DllImport("DXCORE.dll", ExactSpelling = true), global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
		internal static extern unsafe global::Windows.Win32.Foundation.HRESULT DXCoreCreateAdapterFactory(global::System.Guid* riid, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IUnknown)] out object ppvFactory);
		#endregion
		#region KERNEL32.dll
		/// <summary>
		/// SetLastError = true preserves the Win32 error code, so Marshal.GetLastWin32Error can
		/// read it after a FALSE result.
		/// </summary>
		[global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600"), global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
		internal static extern unsafe global::Windows.Win32.Foundation.BOOL GetSystemPowerStatus(global::Windows.Win32.System.Power.SYSTEM_POWER_STATUS* lpSystemPowerStatus);
		[global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600"), global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
		internal static extern unsafe global::Windows.Win32.Foundation.BOOL GlobalMemoryStatusEx(global::Windows.Win32.System.SystemInformation.MEMORYSTATUSEX* lpBuffer);
		#endregion
		#region NETAPI32.dll
		/// <summary>
		/// Returns a uint status code. The name buffer it hands back is allocated on the native
		/// side and is released with NetApiBufferFree below.
		/// </summary>
		[global::System.Runtime.InteropServices.DllImport("NETAPI32.dll", ExactSpelling = true), global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0"), global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
		internal static extern unsafe uint NetGetJoinInformation([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpServer, global::Windows.Win32.Foundation.PWSTR* lpNameBuffer, global::Windows.Win32.NetworkManagement.NetManagement.NETSETUP_JOIN_STATUS* BufferType);
		[global::System.Runtime.InteropServices.DllImport("NETAPI32.dll", ExactSpelling = true), global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0"), global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
		internal static extern unsafe uint NetApiBufferFree([global::System.Runtime.InteropServices.Optional] void* Buffer);
		#endregion
		#region POWRPROF.dll
		/// <summary>
		/// Returns NTSTATUS rather than BOOL. Either buffer may be null when the chosen information
		/// level does not need it.
		/// </summary>
		[global::System.Runtime.InteropServices.DllImport("POWRPROF.dll", ExactSpelling = true), global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600"), global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
		internal static extern unsafe global::Windows.Win32.Foundation.NTSTATUS CallNtPowerInformation(global::Windows.Win32.System.Power.POWER_INFORMATION_LEVEL InformationLevel, [global::System.Runtime.InteropServices.Optional] void* InputBuffer, uint InputBufferLength, [global::System.Runtime.InteropServices.Optional] void* OutputBuffer, uint OutputBufferLength);
		#endregion
		#region USER32.dll
		/// <summary>
		/// Flag value passed as dwFlags to EnumDisplayDevices.
		/// </summary>
		internal const uint EDD_GET_DEVICE_INTERFACE_NAME = 0x00000001;
		/// <summary>
		/// ExactSpelling with EntryPoint binds directly to the wide-character export, which matches
		/// the DISPLAY_DEVICEW struct.
		/// </summary>
		[global::System.Runtime.InteropServices.DllImport("USER32.dll", EntryPoint = "EnumDisplayDevicesW", ExactSpelling = true), global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0"), global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
		internal static extern unsafe global::Windows.Win32.Foundation.BOOL EnumDisplayDevices([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpDevice, uint iDevNum, global::Windows.Win32.Graphics.Gdi.DISPLAY_DEVICEW* lpDisplayDevice, uint dwFlags);
		[global::System.Runtime.InteropServices.DllImport("USER32.dll", EntryPoint = "EnumDisplaySettingsExW", ExactSpelling = true), global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0"), global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
		internal static extern unsafe global::Windows.Win32.Foundation.BOOL EnumDisplaySettingsEx([global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Foundation.PCWSTR lpszDeviceName, global::Windows.Win32.Graphics.Gdi.ENUM_DISPLAY_SETTINGS_MODE iModeNum, global::Windows.Win32.Graphics.Gdi.DEVMODEW* lpDevMode, global::Windows.Win32.Graphics.Gdi.ENUM_DISPLAY_SETTINGS_FLAGS dwFlags);
		#endregion

        /// <summary>
        /// Calls the extern with T's interface ID, then converts and casts the out object to T.
        /// These run whatever the HRESULT is, and the HRESULT is returned unchanged so the caller
        /// can tell success from failure.
        /// </summary>
        internal static unsafe global::Windows.Win32.Foundation.HRESULT DXCoreCreateAdapterFactory<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)]T>(out T ppvFactory) where T : class
        {
            global::System.Guid iid = ComOrWinRTObjectMarshaller.GetIID<T>();
            object _local_ppvFactory = default;
            global::Windows.Win32.Foundation.HRESULT __result = DXCoreCreateAdapterFactory(&iid, out _local_ppvFactory);
            ppvFactory = (T)ComOrWinRTObjectMarshaller.ConvertToManaged(_local_ppvFactory);
            return __result;
        }

        /// <summary>
        /// Uses `out` because the native call fills the whole struct and reads nothing from it
        /// beforehand.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600"), global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Foundation.BOOL GetSystemPowerStatus(out global::Windows.Win32.System.Power.SYSTEM_POWER_STATUS lpSystemPowerStatus)
        {
            fixed (global::Windows.Win32.System.Power.SYSTEM_POWER_STATUS* _local_lpSystemPowerStatus = &lpSystemPowerStatus)
            {
                return GetSystemPowerStatus(_local_lpSystemPowerStatus);
            }
        }

        /// <summary>
        /// Uses `ref` rather than `out` because MEMORYSTATUSEX's length field has to be set before
        /// the call. A default struct would send a length of 0.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600"), global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Foundation.BOOL GlobalMemoryStatusEx(ref global::Windows.Win32.System.SystemInformation.MEMORYSTATUSEX lpBuffer)
        {
            fixed (global::Windows.Win32.System.SystemInformation.MEMORYSTATUSEX* _local_lpBuffer = &lpBuffer)
            {
                return GlobalMemoryStatusEx(_local_lpBuffer);
            }
        }

        /// <summary>
        /// Three `fixed` statements pin the status, the name-buffer slot and the server string for
        /// the one call. A null lpServer pins to a null pointer, so no server name is sent.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0"), global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe uint NetGetJoinInformation([global::System.Runtime.InteropServices.Optional] string lpServer, out global::Windows.Win32.Foundation.PWSTR lpNameBuffer, out global::Windows.Win32.NetworkManagement.NetManagement.NETSETUP_JOIN_STATUS BufferType)
        {
            fixed (global::Windows.Win32.NetworkManagement.NetManagement.NETSETUP_JOIN_STATUS* _local_BufferType = &BufferType)
            fixed (global::Windows.Win32.Foundation.PWSTR* _local_lpNameBuffer = &lpNameBuffer)
            fixed (char* _local_lpServer = lpServer)
            {
                return NetGetJoinInformation((global::Windows.Win32.Foundation.PCWSTR)_local_lpServer, _local_lpNameBuffer, _local_BufferType);
            }
        }

        /// <summary>
        /// Each buffer's length, converted to uint, becomes its size argument. An empty input or
        /// output span passes a null pointer with length 0, for example when a level needs no
        /// input.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        internal static unsafe global::Windows.Win32.Foundation.NTSTATUS CallNtPowerInformation(global::Windows.Win32.System.Power.POWER_INFORMATION_LEVEL InformationLevel, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<byte> InputBuffer, [global::System.Runtime.InteropServices.Optional] global::System.Span<byte> OutputBuffer)
        {
            fixed (byte* _local_OutputBuffer = &OutputBuffer.GetPinnableReference())
            fixed (byte* _local_InputBuffer = &InputBuffer.GetPinnableReference())
            {
                return CallNtPowerInformation(InformationLevel, _local_InputBuffer, (uint)(InputBuffer).Length, _local_OutputBuffer, (uint)(OutputBuffer).Length);
            }
        }

        /// <summary>
        /// The struct is passed by `ref` because its size field is read by the native side before
        /// being filled. A null lpDevice becomes a null pointer.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0"), global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Foundation.BOOL EnumDisplayDevices([global::System.Runtime.InteropServices.Optional] string lpDevice, uint iDevNum, ref global::Windows.Win32.Graphics.Gdi.DISPLAY_DEVICEW lpDisplayDevice, uint dwFlags)
        {
            fixed (global::Windows.Win32.Graphics.Gdi.DISPLAY_DEVICEW* _local_lpDisplayDevice = &lpDisplayDevice)
            fixed (char* _local_lpDevice = lpDevice)
            {
                return EnumDisplayDevices((global::Windows.Win32.Foundation.PCWSTR)_local_lpDevice, iDevNum, _local_lpDisplayDevice, dwFlags);
            }
        }

        /// <summary>
        /// DEVMODEW is passed by `ref` for the same reason: its size field has to be set before the
        /// call. A null device name pins to a null pointer.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0"), global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe global::Windows.Win32.Foundation.BOOL EnumDisplaySettingsEx([global::System.Runtime.InteropServices.Optional] string lpszDeviceName, global::Windows.Win32.Graphics.Gdi.ENUM_DISPLAY_SETTINGS_MODE iModeNum, ref global::Windows.Win32.Graphics.Gdi.DEVMODEW lpDevMode, global::Windows.Win32.Graphics.Gdi.ENUM_DISPLAY_SETTINGS_FLAGS dwFlags)
        {
            fixed (global::Windows.Win32.Graphics.Gdi.DEVMODEW* _local_lpDevMode = &lpDevMode)
            fixed (char* _local_lpszDeviceName = lpszDeviceName)
            {
                return EnumDisplaySettingsEx((global::Windows.Win32.Foundation.PCWSTR)_local_lpszDeviceName, iModeNum, _local_lpDevMode, dwFlags);
            }
        }

        /// <summary>
        /// The GUID is a static readonly field because a Guid cannot be a C# const. It is built
        /// once when the class is first used.
        /// </summary>
        internal static readonly global::System.Guid DXCORE_ADAPTER_ATTRIBUTE_D3D11_GRAPHICS = new global::System.Guid(0x8C47866Bu, 0x7583, 0x450D, 0xF0, 0xF0, 0x6B, 0xAD, 0xA8, 0x95, 0xAF, 0x4B);
	}
}
