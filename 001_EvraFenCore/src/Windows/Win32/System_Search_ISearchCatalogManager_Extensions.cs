using System;
using System.CodeDom.Compiler;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com.StructuredStorage;
using Windows.Win32.System.Search;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
internal static class System_Search_ISearchCatalogManager_Extensions
{
    internal static unsafe PROPVARIANT_unmanaged* GetParameter(this ISearchCatalogManager @this, string pszName)
    {
        fixed (char* pszName2 = pszName)
        {
            return @this.GetParameter((PCWSTR)pszName2);
        }
    }

    internal static unsafe void SetParameter(this ISearchCatalogManager @this, string pszName, in PROPVARIANT pValue)
    {
        fixed (char* pszName2 = pszName)
        {
            @this.SetParameter((PCWSTR)pszName2, in pValue);
        }
    }

    internal static unsafe void GetCatalogStatus(this ISearchCatalogManager @this, out CatalogStatus pStatus, out CatalogPausedReason pPausedReason)
    {
        fixed (CatalogPausedReason* pPausedReason2 = &pPausedReason)
        {
            fixed (CatalogStatus* pStatus2 = &pStatus)
            {
                @this.GetCatalogStatus(pStatus2, pPausedReason2);
            }
        }
    }

    internal static unsafe void ReindexMatchingURLs(this ISearchCatalogManager @this, string pszPattern)
    {
        fixed (char* pszPattern2 = pszPattern)
        {
            @this.ReindexMatchingURLs((PCWSTR)pszPattern2);
        }
    }

    internal static unsafe void ReindexSearchRoot(this ISearchCatalogManager @this, string pszRootURL)
    {
        fixed (char* pszRootURL2 = pszRootURL)
        {
            @this.ReindexSearchRoot((PCWSTR)pszRootURL2);
        }
    }

    internal static unsafe uint GetURLIndexingState(this ISearchCatalogManager @this, string pszURL)
    {
        fixed (char* pszURL2 = pszURL)
        {
            return @this.GetURLIndexingState((PCWSTR)pszURL2);
        }
    }

    internal static unsafe void RegisterViewForNotification(this ISearchCatalogManager @this, string pszView, ISearchViewChangedSink pViewChangedSink, out uint pdwCookie)
    {
        fixed (char* pszView2 = pszView)
        {
            @this.RegisterViewForNotification((PCWSTR)pszView2, pViewChangedSink, out pdwCookie);
        }
    }

    internal static unsafe void GetItemsChangedSink(this ISearchCatalogManager @this, ISearchNotifyInlineSite pISearchNotifyInlineSite, in Guid riid, out object ppv, out Guid pGUIDCatalogResetSignature, out Guid pGUIDCheckPointSignature, out uint pdwLastCheckPointNumber)
    {
        fixed (Guid* pGUIDCheckPointSignature2 = &pGUIDCheckPointSignature)
        {
            fixed (Guid* pGUIDCatalogResetSignature2 = &pGUIDCatalogResetSignature)
            {
                fixed (Guid* riid2 = &riid)
                {
                    @this.GetItemsChangedSink(pISearchNotifyInlineSite, riid2, out ppv, pGUIDCatalogResetSignature2, pGUIDCheckPointSignature2, out pdwLastCheckPointNumber);
                }
            }
        }
    }

    internal static unsafe void SetExtensionClusion(this ISearchCatalogManager @this, string pszExtension, BOOL fExclude)
    {
        fixed (char* pszExtension2 = pszExtension)
        {
            @this.SetExtensionClusion((PCWSTR)pszExtension2, fExclude);
        }
    }
}
