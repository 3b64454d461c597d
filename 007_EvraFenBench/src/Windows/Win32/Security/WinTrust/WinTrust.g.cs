using System;
using System.Runtime.InteropServices;

namespace Windows.Win32.Security.WinTrust
{
    internal struct WINTRUST_DATA
    {
        internal uint cbStruct;

        internal unsafe void* pPolicyCallbackData;

        internal unsafe void* pSIPClientData;

        internal WINTRUST_DATA_UICHOICE dwUIChoice;

        internal WINTRUST_DATA_REVOCATION_CHECKS fdwRevocationChecks;

        internal WINTRUST_DATA_UNION_CHOICE dwUnionChoice;

        internal _Anonymous_e__Union Anonymous;

        internal WINTRUST_DATA_STATE_ACTION dwStateAction;

        internal Windows.Win32.Foundation.HANDLE hWVTStateData;

        internal Windows.Win32.Foundation.PWSTR pwszURLReference;

        internal WINTRUST_DATA_PROVIDER_FLAGS dwProvFlags;

        internal WINTRUST_DATA_UICONTEXT dwUIContext;

        internal unsafe WINTRUST_SIGNATURE_SETTINGS* pSignatureSettings;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal unsafe WINTRUST_FILE_INFO* pFile;

            [FieldOffset(0)]
            internal unsafe WINTRUST_CATALOG_INFO* pCatalog;

            [FieldOffset(0)]
            internal unsafe WINTRUST_BLOB_INFO* pBlob;

            [FieldOffset(0)]
            internal unsafe WINTRUST_SGNR_INFO* pSgnr;

            [FieldOffset(0)]
            internal unsafe WINTRUST_CERT_INFO* pCert;

            [FieldOffset(0)]
            internal unsafe WINTRUST_DETACHED_SIG_INFO* pDetachedSig;
        }
    }

    internal struct WINTRUST_CERT_INFO
    {
        internal uint cbStruct;

        internal Windows.Win32.Foundation.PCWSTR pcwszDisplayName;

        internal unsafe Windows.Win32.Security.Cryptography.CERT_CONTEXT* psCertContext;

        internal uint chStores;

        internal unsafe Windows.Win32.Security.Cryptography.HCERTSTORE* pahStores;

        internal uint dwFlags;

        internal unsafe global::System.Runtime.InteropServices.ComTypes.FILETIME* psftVerifyAsOf;
    }

    internal struct WINTRUST_BLOB_INFO
    {
        internal uint cbStruct;

        internal Guid gSubject;

        internal Windows.Win32.Foundation.PCWSTR pcwszDisplayName;

        internal uint cbMemObject;

        internal unsafe byte* pbMemObject;

        internal uint cbMemSignedMsg;

        internal unsafe byte* pbMemSignedMsg;
    }

    internal struct WINTRUST_CATALOG_INFO
    {
        internal uint cbStruct;

        internal uint dwCatalogVersion;

        internal Windows.Win32.Foundation.PCWSTR pcwszCatalogFilePath;

        internal Windows.Win32.Foundation.PCWSTR pcwszMemberTag;

        internal Windows.Win32.Foundation.PCWSTR pcwszMemberFilePath;

        internal Windows.Win32.Foundation.HANDLE hMemberFile;

        internal unsafe byte* pbCalculatedFileHash;

        internal uint cbCalculatedFileHash;

        internal unsafe Windows.Win32.Security.Cryptography.CTL_CONTEXT* pcCatalogContext;

        internal nint hCatAdmin;
    }

    internal struct WINTRUST_FILE_INFO
    {
        internal uint cbStruct;

        internal Windows.Win32.Foundation.PCWSTR pcwszFilePath;

        internal Windows.Win32.Foundation.HANDLE hFile;

        internal unsafe Guid* pgKnownSubject;
    }

    internal struct WINTRUST_SGNR_INFO
    {
        internal uint cbStruct;

        internal Windows.Win32.Foundation.PCWSTR pcwszDisplayName;

        internal unsafe Windows.Win32.Security.Cryptography.CMSG_SIGNER_INFO* psSignerInfo;

        internal uint chStores;

        internal unsafe Windows.Win32.Security.Cryptography.HCERTSTORE* pahStores;
    }

    internal struct WINTRUST_DETACHED_SIG_INFO
    {
        internal uint cbStruct;

        internal uint dwUnionChoice;

        internal _Anonymous_e__Union Anonymous;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal unsafe WINTRUST_DETACHED_SIG_FILE_HANDLES* pDetachedSigHandles;

            [FieldOffset(0)]
            internal unsafe WINTRUST_DETACHED_SIG_BLOBS* pDetachedSigBlobs;
        }
    }

    internal struct WINTRUST_DETACHED_SIG_FILE_HANDLES
    {
        internal Windows.Win32.Foundation.HANDLE hContentFile;

        internal Windows.Win32.Foundation.HANDLE hSignatureFile;
    }

    internal struct WINTRUST_DETACHED_SIG_BLOBS
    {
        internal long cbContentObject;

        internal unsafe byte* pbContentObject;

        internal uint cbSignatureObject;

        internal unsafe byte* pbSignatureObject;
    }

    [Flags]
    internal enum WINTRUST_DATA_PROVIDER_FLAGS : uint
    {
        WTD_USE_IE4_TRUST_FLAG = 1,
        WTD_NO_IE4_CHAIN_FLAG = 2,
        WTD_NO_POLICY_USAGE_FLAG = 4,
        WTD_REVOCATION_CHECK_NONE = 16,
        WTD_REVOCATION_CHECK_END_CERT = 32,
        WTD_REVOCATION_CHECK_CHAIN = 64,
        WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 128,
        WTD_SAFER_FLAG = 256,
        WTD_HASH_ONLY_FLAG = 512,
        WTD_USE_DEFAULT_OSVER_CHECK = 1024,
        WTD_LIFETIME_SIGNING_FLAG = 2048,
        WTD_CACHE_ONLY_URL_RETRIEVAL = 4096,
        WTD_DISABLE_MD2_MD4 = 8192,
        WTD_MOTW = 16384
    }

    internal struct WINTRUST_SIGNATURE_SETTINGS
    {
        internal uint cbStruct;

        internal uint dwIndex;

        internal WINTRUST_SIGNATURE_SETTINGS_FLAGS dwFlags;

        internal uint cSecondarySigs;

        internal uint dwVerifiedSigIndex;

        internal unsafe Windows.Win32.Security.Cryptography.CERT_STRONG_SIGN_PARA* pCryptoPolicy;
    }

    [Flags]
    internal enum WINTRUST_SIGNATURE_SETTINGS_FLAGS : uint
    {
        WSS_VERIFY_SPECIFIC = 1,
        WSS_GET_SECONDARY_SIG_COUNT = 2
    }

    internal enum WINTRUST_DATA_UICHOICE : uint
    {
        WTD_UI_ALL = 1,
        WTD_UI_NONE = 2,
        WTD_UI_NOBAD = 3,
        WTD_UI_NOGOOD = 4
    }

    internal enum WINTRUST_DATA_STATE_ACTION : uint
    {
        WTD_STATEACTION_IGNORE = 0,
        WTD_STATEACTION_VERIFY = 1,
        WTD_STATEACTION_CLOSE = 2,
        WTD_STATEACTION_AUTO_CACHE = 3,
        WTD_STATEACTION_AUTO_CACHE_FLUSH = 4
    }

    internal enum WINTRUST_DATA_REVOCATION_CHECKS : uint
    {
        WTD_REVOKE_NONE = 0,
        WTD_REVOKE_WHOLECHAIN = 1
    }

    internal enum WINTRUST_DATA_UICONTEXT : uint
    {
        WTD_UICONTEXT_EXECUTE = 0,
        WTD_UICONTEXT_INSTALL = 1
    }

    internal enum WINTRUST_DATA_UNION_CHOICE : uint
    {
        WTD_CHOICE_FILE = 1,
        WTD_CHOICE_CATALOG = 2,
        WTD_CHOICE_BLOB = 3,
        WTD_CHOICE_SIGNER = 4,
        WTD_CHOICE_CERT = 5
    }
}
