/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Search: the Windows Search
 * manager coclass and the COM interfaces the code reaches through it (search manager, catalog
 * manager, crawl scope manager, scope rules and their enumerator), declared with their IIDs and
 * full vtable order as in searchapi.h, plus the catalog status enums. Interfaces that appear only as
 * parameter types are declared without members, since nothing calls through them here.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com.StructuredStorage;
using Windows.Win32.System.Search;

namespace Windows.Win32
{
    internal static class System_Search_IEnumSearchScopeRules_Extensions
    {
        /// <summary>Asks for as many rules as the array holds; fetched tells how many were filled.</summary>
        internal static void Next(this IEnumSearchScopeRules @this, ISearchScopeRule[] pprgelt, ref uint pceltFetched)
            => @this.Next((uint)pprgelt.Length, pprgelt, ref pceltFetched);
    }
}

namespace Windows.Win32.System.Search
{
    /// <summary>The Windows Search manager (CLSID_CSearchManager).</summary>
    [ComImport]
    [Guid("7D096C5F-AC08-4F1F-BEB7-5C22C517CE39")]
    internal class CSearchManager
    {
    }

    internal enum PROXY_ACCESS
    {
        PROXY_ACCESS_PRECONFIG = 0,
        PROXY_ACCESS_DIRECT = 1,
        PROXY_ACCESS_PROXY = 2,
    }

    internal enum CatalogStatus
    {
        CATALOG_STATUS_IDLE = 0,
        CATALOG_STATUS_PAUSED = 1,
        CATALOG_STATUS_RECOVERING = 2,
        CATALOG_STATUS_FULL_CRAWL = 3,
        CATALOG_STATUS_INCREMENTAL_CRAWL = 4,
        CATALOG_STATUS_PROCESSING_NOTIFICATIONS = 5,
        CATALOG_STATUS_SHUTTING_DOWN = 6,
    }

    internal enum CatalogPausedReason
    {
        CATALOG_PAUSED_REASON_NONE = 0,
        CATALOG_PAUSED_REASON_HIGH_IO = 1,
        CATALOG_PAUSED_REASON_HIGH_CPU = 2,
        CATALOG_PAUSED_REASON_HIGH_NTF_RATE = 3,
        CATALOG_PAUSED_REASON_LOW_BATTERY = 4,
        CATALOG_PAUSED_REASON_LOW_MEMORY = 5,
        CATALOG_PAUSED_REASON_LOW_DISK = 6,
        CATALOG_PAUSED_REASON_DELAYED_RECOVERY = 7,
        CATALOG_PAUSED_REASON_USER_ACTIVE = 8,
        CATALOG_PAUSED_REASON_EXTERNAL = 9,
        CATALOG_PAUSED_REASON_UPGRADING = 10,
    }

    internal enum CLUSION_REASON
    {
        CLUSIONREASON_UNKNOWNSCOPE = 0,
        CLUSIONREASON_DEFAULT = 1,
        CLUSIONREASON_USER = 2,
        CLUSIONREASON_GROUPPOLICY = 3,
    }

    [ComImport]
    [Guid("AB310581-AC80-11D1-8DF3-00C04FB6EF69")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISearchManager
    {
        PWSTR GetIndexerVersionStr();
        void GetIndexerVersion(out uint pdwMajor, out uint pdwMinor);
        unsafe PROPVARIANT_unmanaged* GetParameter(PCWSTR pszName);
        void SetParameter(PCWSTR pszName, in PROPVARIANT pValue);
        PWSTR get_ProxyName();
        PWSTR get_BypassList();
        void SetProxy(PROXY_ACCESS sUseProxy, BOOL fLocalByPassProxy, uint dwPortNumber, PCWSTR pszProxyName, PCWSTR pszByPassList);
        ISearchCatalogManager GetCatalog(PCWSTR pszCatalog);
        PWSTR get_UserAgent();
        void put_UserAgent(PCWSTR pszUserAgent);
        PROXY_ACCESS get_UseProxy();
        BOOL get_LocalBypass();
        uint get_PortNumber();
    }

    [ComImport]
    [Guid("AB310581-AC80-11D1-8DF3-00C04FB6EF50")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISearchCatalogManager
    {
        PWSTR get_Name();
        unsafe PROPVARIANT_unmanaged* GetParameter(PCWSTR pszName);
        void SetParameter(PCWSTR pszName, in PROPVARIANT pValue);
        unsafe void GetCatalogStatus(CatalogStatus* pStatus, CatalogPausedReason* pPausedReason);
        void Reset();
        void Reindex();
        void ReindexMatchingURLs(PCWSTR pszPattern);
        void ReindexSearchRoot(PCWSTR pszRootURL);
        void put_ConnectTimeout(uint dwConnectTimeout);
        uint get_ConnectTimeout();
        void put_DataTimeout(uint dwDataTimeout);
        uint get_DataTimeout();
        int NumberOfItems();
        void NumberOfItemsToIndex(out int plIncrementalCount, out int plNotificationQueue, out int plHighPriorityQueue);
        PWSTR URLBeingIndexed();
        uint GetURLIndexingState(PCWSTR pszURL);
        ISearchPersistentItemsChangedSink GetPersistentItemsChangedSink();
        void RegisterViewForNotification(PCWSTR pszView, ISearchViewChangedSink pViewChangedSink, out uint pdwCookie);
        unsafe void GetItemsChangedSink(ISearchNotifyInlineSite pISearchNotifyInlineSite, Guid* riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv, Guid* pGUIDCatalogResetSignature, Guid* pGUIDCheckPointSignature, out uint pdwLastCheckPointNumber);
        void UnregisterViewForNotification(uint dwCookie);
        void SetExtensionClusion(PCWSTR pszExtension, BOOL fExclude);
        global::System.Runtime.InteropServices.ComTypes.IEnumString EnumerateExcludedExtensions();
        ISearchQueryHelper GetQueryHelper();
        void put_DiacriticSensitivity(BOOL fDiacriticSensitive);
        BOOL get_DiacriticSensitivity();
        ISearchCrawlScopeManager GetCrawlScopeManager();
    }

    [ComImport]
    [Guid("AB310581-AC80-11D1-8DF3-00C04FB6EF55")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISearchCrawlScopeManager
    {
        void AddDefaultScopeRule(PCWSTR pszURL, BOOL fInclude, uint fFollowFlags);
        void AddRoot(ISearchRoot pSearchRoot);
        void RemoveRoot(PCWSTR pszURL);
        IEnumSearchRoots EnumerateRoots();
        void AddHierarchicalScope(PCWSTR pszURL, BOOL fInclude, BOOL fDefault, BOOL fOverrideChildren);
        void AddUserScopeRule(PCWSTR pszURL, BOOL fInclude, BOOL fOverrideChildren, uint fFollowFlags);
        void RemoveScopeRule(PCWSTR pszRule);
        IEnumSearchScopeRules EnumerateScopeRules();
        BOOL HasParentScopeRule(PCWSTR pszURL);
        BOOL HasChildScopeRule(PCWSTR pszURL);
        BOOL IncludedInCrawlScope(PCWSTR pszURL);
        void IncludedInCrawlScopeEx(PCWSTR pszURL, out BOOL pfIsIncluded, out CLUSION_REASON pReason);
        void RevertToDefaultScopes();
        void SaveAll();
        int GetParentScopeVersionId(PCWSTR pszURL);
        void RemoveDefaultScopeRule(PCWSTR pszURL);
    }

    [ComImport]
    [Guid("AB310581-AC80-11D1-8DF3-00C04FB6EF54")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IEnumSearchScopeRules
    {
        /// <summary>Returns S_FALSE, not an error, when fewer than celt rules are left.</summary>
        void Next(uint celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] ISearchScopeRule[] pprgelt, ref uint pceltFetched);
        void Skip(uint celt);
        void Reset();
        IEnumSearchScopeRules Clone();
    }

    /// <summary>The pattern string is allocated by the callee and freed with CoTaskMemFree.</summary>
    [ComImport]
    [Guid("AB310581-AC80-11D1-8DF3-00C04FB6EF53")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISearchScopeRule
    {
        PWSTR PatternOrURL { get; }
        BOOL IsIncluded { get; }
        BOOL IsDefault { get; }
        uint FollowFlags { get; }
    }

    [ComImport]
    [Guid("04C18CCF-1F57-4CBD-88CC-3900F5195CE3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISearchRoot
    {
    }

    [ComImport]
    [Guid("AB310581-AC80-11D1-8DF3-00C04FB6EF52")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IEnumSearchRoots
    {
    }

    [ComImport]
    [Guid("A2FFDF9B-4758-4F84-B729-DF81A1A0612F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISearchPersistentItemsChangedSink
    {
    }

    [ComImport]
    [Guid("AB310581-AC80-11D1-8DF3-00C04FB6EF65")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISearchViewChangedSink
    {
    }

    [ComImport]
    [Guid("B5702E61-E75C-4B64-82A1-6CB4F832FCCF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISearchNotifyInlineSite
    {
    }

    [ComImport]
    [Guid("AB310581-AC80-11D1-8DF3-00C04FB6EF63")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISearchQueryHelper
    {
    }
}
