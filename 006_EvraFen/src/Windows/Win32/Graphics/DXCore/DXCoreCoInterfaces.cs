using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Windows.Win32.Graphics.DXCore
{
    // =============================================================================
    // Missing COM Interface Definitions for DXCore.
    //
    // CsWin32 generates the missing ABI struct enums and function pointers but
    // skips defining the C# interfaces if it lacks type information (due to
    // cyclical dependencies or pure ABI declarations).
    // To use DXCoreCreateAdapterFactory(), we must manually declare these COM interfaces
    // in the Windows.Win32 namespace.
    // =============================================================================

    [Guid("F0DB4C7F-FE5A-42A2-BD62-F2A6CF6FC83E")]
    [global::System.Runtime.InteropServices.ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal interface IDXCoreAdapter
    {
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsValid();
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe bool IsAttributeSupported(global::System.Guid* attributeGUID);
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsPropertySupported(DXCoreAdapterProperty property);
        unsafe void GetProperty(DXCoreAdapterProperty property, nuint bufferSize, void* propertyData);
        void GetPropertySize(DXCoreAdapterProperty property, out nuint bufferSize);
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsQueryStateSupported(DXCoreAdapterState property);
        unsafe void QueryState(DXCoreAdapterState state, nuint inputStateDetailsSize, [Optional] void* inputStateDetails, nuint outputBufferSize, void* outputBuffer);
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsSetStateSupported(DXCoreAdapterState property);
        unsafe void SetState(DXCoreAdapterState state, nuint inputStateDetailsSize, [Optional] void* inputStateDetails, nuint inputDataSize, void* inputData);
        unsafe void GetFactory(global::System.Guid* riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppvFactory);
    }

    [Guid("78EE5945-C36E-4B13-A669-005DD11C0F06")]
    [global::System.Runtime.InteropServices.ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal interface IDXCoreAdapterFactory
    {
        unsafe void CreateAdapterList(uint numAttributes, global::System.Guid* filterAttributes, global::System.Guid* riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppvAdapterList);
        unsafe void GetAdapterByLuid(Windows.Win32.Foundation.LUID* adapterLUID, global::System.Guid* riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppvAdapter);
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsNotificationTypeSupported(DXCoreNotificationType notificationType);
        unsafe void RegisterEventNotification([MarshalAs(UnmanagedType.IUnknown)] object dxCoreObject, DXCoreNotificationType notificationType, [MarshalAs(UnmanagedType.FunctionPtr)] PFN_DXCORE_NOTIFICATION_CALLBACK callbackFunction, [Optional] void* callbackContext, out uint eventCookie);
        void UnregisterEventNotification(uint eventCookie);
    }

    [Guid("526C7776-40E9-459B-B711-F32AD76DFC28")]
    [global::System.Runtime.InteropServices.ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal interface IDXCoreAdapterList
    {
        unsafe void GetAdapter(uint index, global::System.Guid* riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppvAdapter);
        [PreserveSig]
        uint GetAdapterCount();
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsStale();
        unsafe void GetFactory(global::System.Guid* riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppvFactory);
        unsafe void Sort(uint numPreferences, DXCoreAdapterPreference* preferences);
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsAdapterPreferenceSupported(DXCoreAdapterPreference preference);
    }
}
