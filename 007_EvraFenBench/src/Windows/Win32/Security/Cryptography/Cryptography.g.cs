using System;
using System.Runtime.InteropServices;

namespace Windows.Win32.Security.Cryptography
{
    internal struct CERT_CONTEXT
    {
        internal CERT_QUERY_ENCODING_TYPE dwCertEncodingType;

        internal unsafe byte* pbCertEncoded;

        internal uint cbCertEncoded;

        internal unsafe CERT_INFO* pCertInfo;

        internal HCERTSTORE hCertStore;
    }

    internal struct CERT_INFO
    {
        internal uint dwVersion;

        internal CRYPT_INTEGER_BLOB SerialNumber;

        internal CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;

        internal CRYPT_INTEGER_BLOB Issuer;

        internal global::System.Runtime.InteropServices.ComTypes.FILETIME NotBefore;

        internal global::System.Runtime.InteropServices.ComTypes.FILETIME NotAfter;

        internal CRYPT_INTEGER_BLOB Subject;

        internal CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;

        internal CRYPT_BIT_BLOB IssuerUniqueId;

        internal CRYPT_BIT_BLOB SubjectUniqueId;

        internal uint cExtension;

        internal unsafe CERT_EXTENSION* rgExtension;
    }

    internal struct CRYPT_ALGORITHM_IDENTIFIER
    {
        internal Windows.Win32.Foundation.PSTR pszObjId;

        internal CRYPT_INTEGER_BLOB Parameters;
    }

    internal struct CRYPT_INTEGER_BLOB
    {
        internal uint cbData;

        internal unsafe byte* pbData;
    }

    internal struct CERT_EXTENSION
    {
        internal Windows.Win32.Foundation.PSTR pszObjId;

        internal Windows.Win32.Foundation.BOOL fCritical;

        internal CRYPT_INTEGER_BLOB Value;
    }

    internal struct CERT_PUBLIC_KEY_INFO
    {
        internal CRYPT_ALGORITHM_IDENTIFIER Algorithm;

        internal CRYPT_BIT_BLOB PublicKey;
    }

    internal struct CRYPT_BIT_BLOB
    {
        internal uint cbData;

        internal unsafe byte* pbData;

        internal uint cUnusedBits;
    }

    internal struct CTL_CONTEXT
    {
        internal uint dwMsgAndCertEncodingType;

        internal unsafe byte* pbCtlEncoded;

        internal uint cbCtlEncoded;

        internal unsafe CTL_INFO* pCtlInfo;

        internal HCERTSTORE hCertStore;

        internal unsafe void* hCryptMsg;

        internal unsafe byte* pbCtlContent;

        internal uint cbCtlContent;
    }

    internal struct CTL_INFO
    {
        internal uint dwVersion;

        internal CTL_USAGE SubjectUsage;

        internal CRYPT_INTEGER_BLOB ListIdentifier;

        internal CRYPT_INTEGER_BLOB SequenceNumber;

        internal global::System.Runtime.InteropServices.ComTypes.FILETIME ThisUpdate;

        internal global::System.Runtime.InteropServices.ComTypes.FILETIME NextUpdate;

        internal CRYPT_ALGORITHM_IDENTIFIER SubjectAlgorithm;

        internal uint cCTLEntry;

        internal unsafe CTL_ENTRY* rgCTLEntry;

        internal uint cExtension;

        internal unsafe CERT_EXTENSION* rgExtension;
    }

    internal struct CTL_USAGE
    {
        internal uint cUsageIdentifier;

        internal unsafe Windows.Win32.Foundation.PSTR* rgpszUsageIdentifier;
    }

    internal struct CTL_ENTRY
    {
        internal CRYPT_INTEGER_BLOB SubjectIdentifier;

        internal uint cAttribute;

        internal unsafe CRYPT_ATTRIBUTE* rgAttribute;
    }

    internal struct CRYPT_ATTRIBUTE
    {
        internal Windows.Win32.Foundation.PSTR pszObjId;

        internal uint cValue;

        internal unsafe CRYPT_INTEGER_BLOB* rgValue;
    }

    internal struct CRYPT_ATTRIBUTES
    {
        internal uint cAttr;

        internal unsafe CRYPT_ATTRIBUTE* rgAttr;
    }

    internal struct CMSG_SIGNER_INFO
    {
        internal uint dwVersion;

        internal CRYPT_INTEGER_BLOB Issuer;

        internal CRYPT_INTEGER_BLOB SerialNumber;

        internal CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;

        internal CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;

        internal CRYPT_INTEGER_BLOB EncryptedHash;

        internal CRYPT_ATTRIBUTES AuthAttrs;

        internal CRYPT_ATTRIBUTES UnauthAttrs;
    }

    internal struct CERT_STRONG_SIGN_PARA
    {
        internal uint cbSize;

        internal uint dwInfoChoice;

        internal _Anonymous_e__Union Anonymous;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal unsafe void* pvInfo;

            [FieldOffset(0)]
            internal unsafe CERT_STRONG_SIGN_SERIALIZED_INFO* pSerializedInfo;

            [FieldOffset(0)]
            internal Windows.Win32.Foundation.PSTR pszOID;
        }
    }

    internal struct CERT_STRONG_SIGN_SERIALIZED_INFO
    {
        internal CERT_STRONG_SIGN_FLAGS dwFlags;

        internal Windows.Win32.Foundation.PWSTR pwszCNGSignHashAlgids;

        internal Windows.Win32.Foundation.PWSTR pwszCNGPubKeyMinBitLengths;
    }

    [Flags]
    internal enum CERT_QUERY_ENCODING_TYPE : uint
    {
        X509_ASN_ENCODING = 1,
        PKCS_7_ASN_ENCODING = 65536
    }

    [Flags]
    internal enum CERT_STRONG_SIGN_FLAGS : uint
    {
        CERT_STRONG_SIGN_ENABLE_CRL_CHECK = 1,
        CERT_STRONG_SIGN_ENABLE_OCSP_CHECK = 2
    }
}
