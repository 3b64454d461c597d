/*
 * Extends the DXCore adapter-factory, adapter-list and adapter interfaces with methods that take
 * spans, `in` values and generic `out` parameters instead of raw pointers. Each method pins its
 * managed arguments with `fixed` for one native call and passes span lengths as the count or
 * byte-size argument. Each generic method works the same way: it gets T's interface ID from
 * ComOrWinRTObjectMarshaller.GetIID, passes that ID's address, and casts the object returned by
 * ConvertToManaged to T. The three classes hold no state, and no pointer outlives its call.
 */
#pragma warning disable 1591

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal static class Graphics_DXCore_IDXCoreAdapterFactory_Extensions
    {
        /// <summary>
        /// Pins the filter GUIDs so the native side reads them in place, and passes their count as
        /// uint. An empty span pins to a null pointer with a count of 0. The list is requested
        /// under T's interface ID. A result that is not a T makes the cast throw
        /// InvalidCastException, and a null conversion result leaves ppvAdapterList null.
        /// </summary>
        internal static unsafe void CreateAdapterList<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)]T>(this global::Windows.Win32.Graphics.DXCore.IDXCoreAdapterFactory @this, global::System.ReadOnlySpan<global::System.Guid> filterAttributes, out T ppvAdapterList) where T : class
        {
            fixed (global::System.Guid* _local_filterAttributes = &filterAttributes.GetPinnableReference())
            {
                global::System.Guid iid = ComOrWinRTObjectMarshaller.GetIID<T>();
                object _local_ppvAdapterList = default;
                @this.CreateAdapterList((uint)(filterAttributes).Length, _local_filterAttributes, &iid, out _local_ppvAdapterList);
                ppvAdapterList = (T)ComOrWinRTObjectMarshaller.ConvertToManaged(_local_ppvAdapterList);
            }
        }

        /// <summary>
        /// OverloadResolutionPriority(1) makes the compiler prefer this generic `out T` form over
        /// any equally applicable overload of the same name.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void GetAdapterByLuid<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)]T>(this global::Windows.Win32.Graphics.DXCore.IDXCoreAdapterFactory @this, in global::Windows.Win32.Foundation.LUID adapterLUID, out T ppvAdapter) where T : class
        {
            // An `in` argument may refer to movable memory, so its address is taken inside
            // `fixed`. The LUID is then passed by pointer without being copied here.
            fixed (global::Windows.Win32.Foundation.LUID* _local_adapterLUID = &adapterLUID)
            {
                global::System.Guid iid = ComOrWinRTObjectMarshaller.GetIID<T>();
                object _local_ppvAdapter = default;
                @this.GetAdapterByLuid(_local_adapterLUID, &iid, out _local_ppvAdapter);
                ppvAdapter = (T)ComOrWinRTObjectMarshaller.ConvertToManaged(_local_ppvAdapter);
            }
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal static class Graphics_DXCore_IDXCoreAdapterList_Extensions
    {
        /// <summary>
        /// This wrapper passes the index through without checking it. Only the interface ID and the
        /// cast to T are added around the native call.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void GetAdapter<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)]T>(this global::Windows.Win32.Graphics.DXCore.IDXCoreAdapterList @this, uint index, out T ppvAdapter) where T : class
        {
            global::System.Guid iid = ComOrWinRTObjectMarshaller.GetIID<T>();
            object _local_ppvAdapter = default;
            @this.GetAdapter(index, &iid, out _local_ppvAdapter);
            ppvAdapter = (T)ComOrWinRTObjectMarshaller.ConvertToManaged(_local_ppvAdapter);
        }

        /// <summary>
        /// Asks the list for its factory under T's interface ID. It follows the same ID, call and
        /// cast steps as the adapter's GetFactory below.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void GetFactory<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)]T>(this global::Windows.Win32.Graphics.DXCore.IDXCoreAdapterList @this, out T ppvFactory) where T : class
        {
            global::System.Guid iid = ComOrWinRTObjectMarshaller.GetIID<T>();
            object _local_ppvFactory = default;
            @this.GetFactory(&iid, out _local_ppvFactory);
            ppvFactory = (T)ComOrWinRTObjectMarshaller.ConvertToManaged(_local_ppvFactory);
        }

        /// <summary>
        /// The span's length becomes the preference count. For example, three preferences send 3
        /// and a pointer to the first element, while an empty span sends 0 with a null pointer.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void Sort(this global::Windows.Win32.Graphics.DXCore.IDXCoreAdapterList @this, global::System.ReadOnlySpan<global::Windows.Win32.Graphics.DXCore.DXCoreAdapterPreference> preferences)
        {
            fixed (global::Windows.Win32.Graphics.DXCore.DXCoreAdapterPreference* _local_preferences = &preferences.GetPinnableReference())
            {
                @this.Sort((uint)(preferences).Length, _local_preferences);
            }
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal static class Graphics_DXCore_IDXCoreAdapter_Extensions
    {
        /// <summary>
        /// Pins the GUID so that it can be passed by address, and returns the interface's bool
        /// unchanged. PInvoke.DXCORE_ADAPTER_ATTRIBUTE_D3D11_GRAPHICS is one GUID of this type that
        /// can be passed here.
        /// </summary>
        internal static unsafe bool IsAttributeSupported(this global::Windows.Win32.Graphics.DXCore.IDXCoreAdapter @this, in global::System.Guid attributeGUID)
        {
            fixed (global::System.Guid* _local_attributeGUID = &attributeGUID)
            {
                return @this.IsAttributeSupported(_local_attributeGUID);
            }
        }

        /// <summary>
        /// The buffer size comes only from the span length, converted to nuint. The native side is
        /// therefore told exactly as many bytes as the caller's span holds; a 4-byte span sends
        /// size 4.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void GetProperty(this global::Windows.Win32.Graphics.DXCore.IDXCoreAdapter @this, global::Windows.Win32.Graphics.DXCore.DXCoreAdapterProperty property, global::System.Span<byte> propertyData)
        {
            fixed (byte* _local_propertyData = &propertyData.GetPinnableReference())
            {
                @this.GetProperty(property, (nuint)(propertyData).Length, _local_propertyData);
            }
        }

        /// <summary>
        /// Both spans are pinned for the single call. The optional input may be empty, which sends
        /// a null pointer with size 0, while the output span's length tells the native side how
        /// many bytes it may write.
        /// </summary>
        internal static unsafe void QueryState(this global::Windows.Win32.Graphics.DXCore.IDXCoreAdapter @this, global::Windows.Win32.Graphics.DXCore.DXCoreAdapterState state, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<byte> inputStateDetails, global::System.Span<byte> outputBuffer)
        {
            fixed (byte* _local_outputBuffer = &outputBuffer.GetPinnableReference())
            fixed (byte* _local_inputStateDetails = &inputStateDetails.GetPinnableReference())
            {
                @this.QueryState(state, (nuint)(inputStateDetails).Length, _local_inputStateDetails, (nuint)(outputBuffer).Length, _local_outputBuffer);
            }
        }

        /// <summary>
        /// Mirrors QueryState, but the second buffer is read-only input data. An empty
        /// inputStateDetails span again becomes a null pointer with size 0.
        /// </summary>
        internal static unsafe void SetState(this global::Windows.Win32.Graphics.DXCore.IDXCoreAdapter @this, global::Windows.Win32.Graphics.DXCore.DXCoreAdapterState state, [global::System.Runtime.InteropServices.Optional] global::System.ReadOnlySpan<byte> inputStateDetails, global::System.ReadOnlySpan<byte> inputData)
        {
            fixed (byte* _local_inputData = &inputData.GetPinnableReference())
            fixed (byte* _local_inputStateDetails = &inputStateDetails.GetPinnableReference())
            {
                @this.SetState(state, (nuint)(inputStateDetails).Length, _local_inputStateDetails, (nuint)(inputData).Length, _local_inputData);
            }
        }

        /// <summary>
        /// Retrieves the adapter's factory under T's interface ID and casts the converted object to
        /// T.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal static unsafe void GetFactory<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)]T>(this global::Windows.Win32.Graphics.DXCore.IDXCoreAdapter @this, out T ppvFactory) where T : class
        {
            global::System.Guid iid = ComOrWinRTObjectMarshaller.GetIID<T>();
            object _local_ppvFactory = default;
            @this.GetFactory(&iid, out _local_ppvFactory);
            ppvFactory = (T)ComOrWinRTObjectMarshaller.ConvertToManaged(_local_ppvFactory);
        }
    }
}
