/*
 * Gives managed code access to the Win32 CryptoAPI and certificate stores: numeric flag and
 * identifier fields, P/Invoke declarations into advapi32.dll and Crypt32.dll, and helpers that
 * move bytes between managed arrays and unmanaged memory. Handles travel as nuint. A provider
 * handle from CryptAcquireContext feeds CryptCreateHash, CryptGenKey, CryptImportKey and
 * CryptGetUserKey. A store handle from PFXImportCertStore feeds CertFindCertificateInStore, whose
 * certificate context can then go to CryptAcquireCertificatePrivateKey. Each handle is released
 * with its matching call, and the helpers turn structures such as CRYPT_DATA_BLOB into the byte
 * arrays that the byte[] parameters expect.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace JalvaRia.Net.PInvoke
{
   public class WinCrypt
   {
      /// <summary>
      /// Sequential layout keeps the fields in declaration order with native alignment, so the
      /// marshaled form matches the Win32 key-provider-info structure field for field.
      /// getBytes(object) and fromBytes&lt;T&gt; convert it to and from raw bytes.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      public struct CRYPT_KEY_PROV_INFO
      {
         /// <summary>
         /// Each LPWStr string is marshaled as a pointer to a null-terminated UTF-16 string, so the
         /// struct's bytes hold addresses, not characters.
         /// </summary>
         [MarshalAs(UnmanagedType.LPWStr)]
         public string pwszContainerName;
         [MarshalAs(UnmanagedType.LPWStr)]
         public string pwszProvName;
         /// <summary>
         /// Provider type, one of the PROV_* values below, such as PROV_RSA_AES.
         /// </summary>
         public uint dwProvType;
         public uint dwFlags;
         /// <summary>
         /// Number of entries at rgProvParam; zero pairs with a zero pointer.
         /// </summary>
         public uint cProvParam;
         public System.IntPtr rgProvParam;
         /// <summary>
         /// Key spec, normally AT_KEYEXCHANGE or AT_SIGNATURE from the key-blob group below.
         /// </summary>
         public uint dwKeySpec;
      }

      /// <summary>
      /// These fields are static readonly rather than const, so they are set when the type
      /// initializes and cannot be used in switch case labels or attribute arguments. 0x8000
      /// appears several times below (PKCS12_NO_PERSIST_KEY, CRYPT_FORCE_KEY_PROTECTION_HIGH); the
      /// function that receives a value decides what the bit means.
      /// </summary>
      public readonly static uint CRYPT_DECODE_ALLOC_FLAG = (uint)0x8000;
      public readonly static uint CRYPT_ENCODE_ALLOC_FLAG = (uint)0x8000;

      /// <summary>
      /// With CERT_FIND_ANY and a null pvFindPara, CertFindCertificateInStore walks every
      /// certificate in the store.
      /// </summary>
      public readonly static uint CERT_FIND_ANY = (uint)0;
      /// <summary>
      /// The upper 16 bits pick the comparison and the low 16 bits (7) the subject field: 0x0008
      /// selects a Unicode substring match, so pvFindPara must hold a null-terminated UTF-16
      /// string. CERT_FIND_SUBJECT_NAME uses 0x0002, an encoded-name match.
      /// </summary>
      public readonly static uint CERT_FIND_SUBJECT_STR = 0x00080007;
      public readonly static uint CERT_FIND_SUBJECT_NAME = 0x00020007;
      /// <summary>
      /// Property id passed to CertGetCertificateContextProperty to read the key-provider
      /// information of a certificate.
      /// </summary>
      public readonly static uint CERT_KEY_PROV_INFO_PROP_ID = 0x00000002;
      /// <summary>
      /// An HRESULT; Marshal.GetLastWin32Error returns an int, so comparing needs a cast, e.g.
      /// (uint)error == CRYPT_E_NOT_FOUND, which is what a finished certificate search reports.
      /// </summary>
      public readonly static uint CRYPT_E_NOT_FOUND = 0x80092004;

      // CryptAcquireCertificatePrivateKey
      public readonly static uint CRYPT_ACQUIRE_CACHE_FLAG = 0x00000001;
      /// <summary>
      /// These flags combine with bitwise OR. CACHE lets the API keep the acquired key with the
      /// certificate context, so the pfCallerFreeProvOrNCryptKey result tells the caller whether it
      /// must release the key itself.
      /// </summary>
      public readonly static uint CRYPT_ACQUIRE_USE_PROV_INFO_FLAG = 0x00000002;
      public readonly static uint CRYPT_ACQUIRE_COMPARE_KEY_FLAG = 0x00000004;
      public readonly static uint CRYPT_ACQUIRE_NO_HEALING = 0x00000008;
      public readonly static uint CRYPT_ACQUIRE_SILENT_FLAG = 0x00000040;
      /// <summary>
      /// The mask equals the OR of the three NCrypt flags below: 0x00010000 | 0x00020000 |
      /// 0x00040000 = 0x00070000.
      /// </summary>
      public readonly static uint CRYPT_ACQUIRE_NCRYPT_KEY_FLAGS_MASK = 0x00070000;
      public readonly static uint CRYPT_ACQUIRE_ALLOW_NCRYPT_KEY_FLAG = 0x00010000;
      public readonly static uint CRYPT_ACQUIRE_PREFER_NCRYPT_KEY_FLAG = 0x00020000;
      public readonly static uint CRYPT_ACQUIRE_ONLY_NCRYPT_KEY_FLAG = 0x00040000;

      // CryptCreateHash
      public readonly static uint CALG_SHA1 = 0x00008004;
      /// <summary>
      /// SHA-256 hashing needs a provider that supports it, such as one opened with PROV_RSA_AES; a
      /// PROV_RSA_FULL context rejects this algorithm id in CryptCreateHash.
      /// </summary>
      public readonly static uint CALG_SHA_256 = 0x0000800c;

      // CryptGetKeyParam
      public readonly static uint KP_IV = 1;
      /// <summary>
      /// Parameter ids for CryptGetKeyParam. The result is written into the byte buffer;
      /// length-type values such as KP_KEYLEN come back as a 4-byte DWORD in little-endian order.
      /// </summary>
      public readonly static uint KP_SALT = 2;
      public readonly static uint KP_PADDING = 3;
      public readonly static uint KP_MODE = 4;
      public readonly static uint KP_MODE_BITS = 5;
      public readonly static uint KP_PERMISSIONS = 6;
      public readonly static uint KP_ALGID = 7;
      public readonly static uint KP_BLOCKLEN = 8;
      public readonly static uint KP_KEYLEN = 9;
      public readonly static uint KP_SALT_EX = 10;   // SChannel - salt size in bytes
      public readonly static uint KP_P = 11;    // For DSS - PreGenerated prime
      public readonly static uint KP_G = 12;    // For DSS - PreGenerated prime
      public readonly static uint KP_Q = 13;    // For DSS - PreGenerated prime
      public readonly static uint KP_X = 14;    // For DSS &  Diffie-Helmann
      public readonly static uint KP_Y = 15;    // For DSS &  Diffie-Helmann
      public readonly static uint KP_RA = 16;    // For DSS
      public readonly static uint KP_RB = 17;    // For DSS
      public readonly static uint KP_INFO = 18;    // For putting information into an RSA envelope
      public readonly static uint KP_EFFECTIVE_KEYLEN = 19;    // setting and getting RC2 effective key length
      public readonly static uint KP_SCHANNEL_ALG = 20;    // for setting the Secure Channel algorithms
      public readonly static uint KP_CLIENT_RANDOM = 21;    // for setting the Secure Channel client random data
      public readonly static uint KP_SERVER_RANDOM = 22;    // for setting the Secure Channel server random data
      public readonly static uint KP_RP = 23;
      public readonly static uint KP_PRECOMP_MD5 = 24;
      public readonly static uint KP_PRECOMP_SHA = 25;
      public readonly static uint KP_CERTIFICATE = 26;    // for setting Secure Channel certificate data (PCT1)
      public readonly static uint KP_CLEAR_KEY = 27;    // for setting Secure Channel clear key data (PCT1)
      public readonly static uint KP_PUB_EX_LEN = 28;
      public readonly static uint KP_PUB_EX_VAL = 29;
      public readonly static uint KP_KEYVAL = 30;
      public readonly static uint KP_ADMIN_PIN = 31;
      public readonly static uint KP_KEYEXCHANGE_PIN = 32;
      public readonly static uint KP_SIGNATURE_PIN = 33;
      public readonly static uint KP_PREHASH = 34;
      public readonly static uint KP_ROUNDS = 35;
      public readonly static uint KP_OAEP_PARAMS = 36;    // for setting OAEP params on RSA keys
      public readonly static uint KP_CMS_KEY_INFO = 37;
      public readonly static uint KP_CMS_DH_KEY_INFO = 38;
      public readonly static uint KP_PUB_PARAMS = 39;    // for setting public parameters
      public readonly static uint KP_VERIFY_PARAMS = 40;    // for verifying DSA and DH parameters
      public readonly static uint KP_HIGHEST_VERSION = 41;    // for TLS random version checking
      public readonly static uint KP_GET_USE_COUNT = 42;    // for use with PP_CRYPT_COUNT_KEY_USE contexts
      public readonly static uint KP_PIN_ID = 43;
      public readonly static uint KP_PIN_INFO = 44;

      // CertOpenStore, CryptMsgOpenToEncode
      public readonly static uint CRYPT_ASN_ENCODING = 1; // 0x00000001
      /// <summary>
      /// Encoding types are OR-ed when both certificate and message encodings are allowed:
      /// X509_ASN_ENCODING | PKCS_7_ASN_ENCODING = 0x00010001. The X509 and CRYPT names share the
      /// same values.
      /// </summary>
      public readonly static uint CRYPT_NDR_ENCODING = 2; // 0x00000002
      public readonly static uint X509_ASN_ENCODING = 1; // 0x00000001
      public readonly static uint X509_NDR_ENCODING = 2; // 0x00000002
      public readonly static uint PKCS_7_ASN_ENCODING = 65536; // 0x00010000
      public readonly static uint PKCS_7_NDR_ENCODING = 131072; // 0x00020000

      // CryptAcquireContext
      public readonly static uint PROV_RSA_FULL = 1;
      /// <summary>
      /// Provider types for CryptAcquireContext's dwProvType; the provider named in pszProvider
      /// must be of this type or the call fails.
      /// </summary>
      public readonly static uint PROV_RSA_SIG = 2;
      public readonly static uint PROV_DSS = 3;
      public readonly static uint PROV_FORTEZZA = 4;
      public readonly static uint PROV_MS_EXCHANGE = 5;
      public readonly static uint PROV_SSL = 6;
      public readonly static uint PROV_RSA_SCHANNEL = 12;
      public readonly static uint PROV_DSS_DH = 13;
      public readonly static uint PROV_EC_ECDSA_SIG = 14;
      public readonly static uint PROV_EC_ECNRA_SIG = 15;
      public readonly static uint PROV_EC_ECDSA_FULL = 16;
      public readonly static uint PROV_EC_ECNRA_FULL = 17;
      public readonly static uint PROV_DH_SCHANNEL = 18;
      public readonly static uint PROV_SPYRUS_LYNKS = 20;
      public readonly static uint PROV_RNG = 21;
      public readonly static uint PROV_INTEL_SEC = 22;
      public readonly static uint PROV_REPLACE_OWF = 23;
      public readonly static uint PROV_RSA_AES = 24;

      //    MS_DEF_PROV_W          L"Microsoft Base Cryptographic Provider v1.0"
      //    MS_ENHANCED_PROV_W     L"Microsoft Enhanced Cryptographic Provider v1.0"
      //    MS_STRONG_PROV_W       L"Microsoft Strong Cryptographic Provider"
      //    MS_DEF_RSA_SIG_PROV_W  L"Microsoft RSA Signature Cryptographic Provider"
      //    MS_DEF_RSA_SCHANNEL_PROV_W  L"Microsoft RSA SChannel Cryptographic Provider"
      //    MS_DEF_DSS_PROV_W      L"Microsoft Base DSS Cryptographic Provider"
      //    MS_DEF_DSS_DH_PROV_W   L"Microsoft Base DSS and Diffie-Hellman Cryptographic Provider"
      //    MS_ENH_DSS_DH_PROV_W   L"Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider"
      //    MS_DEF_DH_SCHANNEL_PROV_W "Microsoft DH SChannel Cryptographic Provider"
      //    MS_SCARD_PROV_W        L"Microsoft Base Smart Card Crypto Provider"
      //    MS_ENH_RSA_AES_PROV    L"Microsoft Enhanced RSA and AES Cryptographic Provider"
      //    MS_ENH_RSA_AES_PROV_XP L"Microsoft Enhanced RSA and AES Cryptographic Provider (Prototype)"
      public readonly static string MS_DEF_PROV = BlackFox.BlackFisher.decrypt(14259);
      /// <summary>
      /// The provider-name fields are computed by a method call during type initialization, not by
      /// literals, so their values exist only at run time.
      /// </summary>
      public readonly static string MS_ENHANCED_PROV = BlackFox.BlackFisher.decrypt(14232);
      public readonly static string MS_STRONG_PROV = BlackFox.BlackFisher.decrypt(13897);
      public readonly static string MS_DEF_RSA_SIG_PROV = BlackFox.BlackFisher.decrypt(13873);
      public readonly static string MS_DEF_RSA_SCHANNEL_PROV = BlackFox.BlackFisher.decrypt(14050);
      public readonly static string MS_DEF_DSS_PROV = BlackFox.BlackFisher.decrypt(14036);
      public readonly static string MS_DEF_DSS_DH_PROV = BlackFox.BlackFisher.decrypt(14010);
      public readonly static string MS_ENH_DSS_DH_PROV = BlackFox.BlackFisher.decrypt(13693);
      public readonly static string MS_DEF_DH_SCHANNEL_PROV = BlackFox.BlackFisher.decrypt(13628);
      public readonly static string MS_SCARD_PROV = BlackFox.BlackFisher.decrypt(13807);
      public readonly static string MS_ENH_RSA_AES_PROV = BlackFox.BlackFisher.decrypt(13781);

      // CryptAcquireContext
      public readonly static uint CRYPT_VERIFYCONTEXT = 0xF0000000;
      /// <summary>
      /// CRYPT_VERIFYCONTEXT opens a context with no key container, so pszContainer should be null;
      /// it suits hashing, verifying and importing public keys but not using stored private keys.
      /// CRYPT_SILENT shares 0x40 with other groups.
      /// </summary>
      public readonly static uint CRYPT_NEWKEYSET = 0x00000008;
      public readonly static uint CRYPT_DELETEKEYSET = 0x00000010;
      public readonly static uint CRYPT_MACHINE_KEYSET = 0x00000020;
      public readonly static uint CRYPT_SILENT = 0x00000040;

      // PFXImportCertStore
      public readonly static uint PKCS12_NO_PERSIST_KEY = 0x00008000;

      // CryptDecodeObject, CryptEncodeObject
      public readonly static nuint CRYPT_ENCODE_DECODE_NONE = new UIntPtr(0);
      /// <summary>
      /// Passed as lpszStructType. When the pointer value has a zero high-order word, Crypt32 reads
      /// it as a predefined structure id rather than as the address of an OID string, which is why
      /// small integers are wrapped in UIntPtr here.
      /// </summary>
      public readonly static nuint X509_CERT = new UIntPtr(1);
      public readonly static nuint X509_CERT_TO_BE_SIGNED = new UIntPtr(2);
      public readonly static nuint X509_CERT_CRL_TO_BE_SIGNED = new UIntPtr(3);
      public readonly static nuint X509_CERT_REQUEST_TO_BE_SIGNED = new UIntPtr(4);
      public readonly static nuint X509_EXTENSIONS = new UIntPtr(5);
      public readonly static nuint X509_NAME_VALUE = new UIntPtr(6);
      public readonly static nuint X509_NAME = new UIntPtr(7);
      public readonly static nuint X509_PUBLIC_KEY_INFO = new UIntPtr(8);
      public readonly static nuint X509_AUTHORITY_KEY_ID = new UIntPtr(9);
      public readonly static nuint X509_KEY_ATTRIBUTES = new UIntPtr(10);
      public readonly static nuint X509_KEY_USAGE_RESTRICTION = new UIntPtr(11);
      public readonly static nuint X509_ALTERNATE_NAME = new UIntPtr(12);
      public readonly static nuint X509_BASIC_CONSTRAINTS = new UIntPtr(13);
      public readonly static nuint X509_KEY_USAGE = new UIntPtr(14);
      public readonly static nuint X509_BASIC_CONSTRAINTS2 = new UIntPtr(15);
      public readonly static nuint X509_CERT_POLICIES = new UIntPtr(16);
      public readonly static nuint PKCS_UTC_TIME = new UIntPtr(17);
      public readonly static nuint PKCS_TIME_REQUEST = new UIntPtr(18);
      public readonly static nuint RSA_CSP_PUBLICKEYBLOB = new UIntPtr(19);
      public readonly static nuint X509_UNICODE_NAME = new UIntPtr(20);
      public readonly static nuint X509_KEYGEN_REQUEST_TO_BE_SIGNED = new UIntPtr(21);
      public readonly static nuint PKCS_ATTRIBUTE = new UIntPtr(22);
      public readonly static nuint PKCS_CONTENT_INFO_SEQUENCE_OF_ANY = new UIntPtr(23);
      public readonly static nuint X509_UNICODE_NAME_VALUE = new UIntPtr(24);
      /// <summary>
      /// Static field initializers run in textual order, so this alias copies 6 only because it
      /// comes after X509_NAME_VALUE; moved above it, it would copy 0. The same holds for every
      /// alias below.
      /// </summary>
      public readonly static nuint X509_ANY_STRING = X509_NAME_VALUE;
      public readonly static nuint X509_UNICODE_ANY_STRING = X509_UNICODE_NAME_VALUE;
      public readonly static nuint X509_OCTET_STRING = new UIntPtr(25);
      public readonly static nuint X509_BITS = new UIntPtr(26);
      public readonly static nuint X509_INTEGER = new UIntPtr(27);
      public readonly static nuint X509_MULTI_BYTE_INTEGER = new UIntPtr(28);
      public readonly static nuint X509_ENUMERATED = new UIntPtr(29);
      public readonly static nuint X509_CHOICE_OF_TIME = new UIntPtr(30);
      public readonly static nuint X509_AUTHORITY_KEY_ID2 = new UIntPtr(31);
      public readonly static nuint X509_AUTHORITY_INFO_ACCESS = new UIntPtr(32);
      public readonly static nuint X509_SUBJECT_INFO_ACCESS = X509_AUTHORITY_INFO_ACCESS;
      public readonly static nuint X509_CRL_REASON_CODE = X509_ENUMERATED;
      public readonly static nuint PKCS_CONTENT_INFO = new UIntPtr(33);
      public readonly static nuint X509_SEQUENCE_OF_ANY = new UIntPtr(34);
      public readonly static nuint X509_CRL_DIST_POINTS = new UIntPtr(35);
      public readonly static nuint X509_ENHANCED_KEY_USAGE = new UIntPtr(36);
      public readonly static nuint PKCS_CTL = new UIntPtr(37);
      public readonly static nuint X509_MULTI_BYTE_UINT = new UIntPtr(38);
      public readonly static nuint X509_DSS_PUBLICKEY = X509_MULTI_BYTE_UINT;
      public readonly static nuint X509_DSS_PARAMETERS = new UIntPtr(39);
      public readonly static nuint X509_DSS_SIGNATURE = new UIntPtr(40);
      public readonly static nuint PKCS_RC2_CBC_PARAMETERS = new UIntPtr(41);
      public readonly static nuint PKCS_SMIME_CAPABILITIES = new UIntPtr(42);
      /// <summary>
      /// Shares the value 42 with PKCS_SMIME_CAPABILITIES, so the two ids are indistinguishable
      /// when passed in.
      /// </summary>
      public readonly static nuint X509_QC_STATEMENTS_EXT = new UIntPtr(42);
      public readonly static nuint PKCS_RSA_PRIVATE_KEY = new UIntPtr(43);
      public readonly static nuint PKCS_PRIVATE_KEY_INFO = new UIntPtr(44);
      public readonly static nuint PKCS_ENCRYPTED_PRIVATE_KEY_INFO = new UIntPtr(45);
      public readonly static nuint X509_PKIX_POLICY_QUALIFIER_USERNOTICE = new UIntPtr(46);
      public readonly static nuint X509_DH_PUBLICKEY = X509_MULTI_BYTE_UINT;
      public readonly static nuint X509_DH_PARAMETERS = new UIntPtr(47);
      public readonly static nuint PKCS_ATTRIBUTES = new UIntPtr(48);
      public readonly static nuint PKCS_SORTED_CTL = new UIntPtr(49);
      /// <summary>
      /// Shares the value 47 with X509_DH_PARAMETERS.
      /// </summary>
      public readonly static nuint X509_ECC_SIGNATURE = new UIntPtr(47);
      public readonly static nuint X942_DH_PARAMETERS = new UIntPtr(50);
      public readonly static nuint X509_BITS_WITHOUT_TRAILING_ZEROES = new UIntPtr(51);
      public readonly static nuint X942_OTHER_INFO = new UIntPtr(52);
      public readonly static nuint X509_CERT_PAIR = new UIntPtr(53);
      public readonly static nuint X509_ISSUING_DIST_POINT = new UIntPtr(54);
      public readonly static nuint X509_NAME_CONSTRAINTS = new UIntPtr(55);
      public readonly static nuint X509_POLICY_MAPPINGS = new UIntPtr(56);
      public readonly static nuint X509_POLICY_CONSTRAINTS = new UIntPtr(57);
      public readonly static nuint X509_CROSS_CERT_DIST_POINTS = new UIntPtr(58);
      public readonly static nuint CMC_DATA = new UIntPtr(59);
      public readonly static nuint CMC_RESPONSE = new UIntPtr(60);
      public readonly static nuint CMC_STATUS = new UIntPtr(61);
      public readonly static nuint CMC_ADD_EXTENSIONS = new UIntPtr(62);
      public readonly static nuint CMC_ADD_ATTRIBUTES = new UIntPtr(63);
      public readonly static nuint X509_CERTIFICATE_TEMPLATE = new UIntPtr(64);
      public readonly static nuint OCSP_SIGNED_REQUEST = new UIntPtr(65);
      public readonly static nuint OCSP_REQUEST = new UIntPtr(66);
      public readonly static nuint OCSP_RESPONSE = new UIntPtr(67);
      public readonly static nuint OCSP_BASIC_SIGNED_RESPONSE = new UIntPtr(68);
      public readonly static nuint OCSP_BASIC_RESPONSE = new UIntPtr(69);
      public readonly static nuint X509_LOGOTYPE_EXT = new UIntPtr(70);
      public readonly static nuint X509_BIOMETRIC_EXT = new UIntPtr(71);
      public readonly static nuint CNG_RSA_PUBLIC_KEY_BLOB = new UIntPtr(72);
      public readonly static nuint X509_OBJECT_IDENTIFIER = new UIntPtr(73);
      public readonly static nuint X509_ALGORITHM_IDENTIFIER = new UIntPtr(74);
      public readonly static nuint PKCS_RSA_SSA_PSS_PARAMETERS = new UIntPtr(75);
      public readonly static nuint PKCS_RSAES_OAEP_PARAMETERS = new UIntPtr(76);
      public readonly static nuint ECC_CMS_SHARED_INFO = new UIntPtr(77);
      public readonly static nuint PKCS7_SIGNER_INFO = new UIntPtr(500);
      public readonly static nuint CMS_SIGNER_INFO = new UIntPtr(501);

      // CryptGenKey
      public readonly static uint CRYPT_EXPORTABLE = 0x00000001;
      /// <summary>
      /// CryptGenKey flags are OR-ed together. Several bits are reused with different names: 0x10
      /// is both CRYPT_NO_SALT and CRYPT_RECIPIENT, 0x40 both CRYPT_PREGEN and CRYPT_INITIATOR.
      /// </summary>
      public readonly static uint CRYPT_USER_PROTECTED = 0x00000002;
      public readonly static uint CRYPT_CREATE_SALT = 0x00000004;
      public readonly static uint CRYPT_UPDATE_KEY = 0x00000008;
      public readonly static uint CRYPT_NO_SALT = 0x00000010;
      public readonly static uint CRYPT_PREGEN = 0x00000040;
      public readonly static uint CRYPT_RECIPIENT = 0x00000010;
      public readonly static uint CRYPT_INITIATOR = 0x00000040;
      public readonly static uint CRYPT_ONLINE = 0x00000080;
      public readonly static uint CRYPT_SF = 0x00000100;
      public readonly static uint CRYPT_CREATE_IV = 0x00000200;
      public readonly static uint CRYPT_KEK = 0x00000400;
      public readonly static uint CRYPT_DATA_KEY = 0x00000800;
      public readonly static uint CRYPT_VOLATILE = 0x00001000;
      public readonly static uint CRYPT_SGCKEY = 0x00002000;
      public readonly static uint CRYPT_ARCHIVABLE = 0x00004000;
      public readonly static uint CRYPT_FORCE_KEY_PROTECTION_HIGH = 0x00008000;
      /// <summary>
      /// The upper 16 bits of CryptGenKey's dwFlags carry the key length in bits: 0x0400 shifted
      /// left 16 is 0x04000000, i.e. 1024 bits. OR-ing with CRYPT_EXPORTABLE gives 0x04000001.
      /// </summary>
      public readonly static uint RSA1024BIT_KEY = 0x04000000;
      public readonly static uint RSA2028BIT_KEY = 0x08000000;

      // CryptExportKey, CryptGetKeyParam, CryptImportKey
      public readonly static uint SIMPLEBLOB = 0x1;
      /// <summary>
      /// Blob types for CryptExportKey and CryptImportKey. A PUBLICKEYBLOB export takes hExpKey =
      /// 0, while a SIMPLEBLOB needs an exchange key to wrap the session key.
      /// </summary>
      public readonly static uint PUBLICKEYBLOB = 0x6;
      public readonly static uint PRIVATEKEYBLOB = 0x7;
      public readonly static uint PLAINTEXTKEYBLOB = 0x8;
      public readonly static uint OPAQUEKEYBLOB = 0x9;
      public readonly static uint PUBLICKEYBLOBEX = 0xA;
      public readonly static uint SYMMETRICWRAPKEYBLOB = 0xB;
      public readonly static uint KEYSTATEBLOB = 0xC;
      /// <summary>
      /// Key specs for CryptGetUserKey, CryptSignHash and CRYPT_KEY_PROV_INFO.dwKeySpec.
      /// </summary>
      public readonly static uint AT_KEYEXCHANGE = 1;
      public readonly static uint AT_SIGNATURE = 2;

      // CryptStringToBinary, CryptBinaryToString
      public readonly static uint CRYPT_STRING_BASE64HEADER = 0;
      /// <summary>
      /// Values up to 12 pick the text format; the high bits from 0x10000000 up are modifiers OR-ed
      /// on top, e.g. CRYPT_STRING_BASE64 | CRYPT_STRING_NOCRLF = 0x40000001 gives Base64 without
      /// line breaks.
      /// </summary>
      public readonly static uint CRYPT_STRING_BASE64 = 1;
      public readonly static uint CRYPT_STRING_BINARY = 2;
      public readonly static uint CRYPT_STRING_BASE64REQUESTHEADER = 3;
      public readonly static uint CRYPT_STRING_HEX = 4;
      public readonly static uint CRYPT_STRING_HEXASCII = 5;
      public readonly static uint CRYPT_STRING_BASE64_ANY = 6;
      public readonly static uint CRYPT_STRING_ANY = 7;
      public readonly static uint CRYPT_STRING_HEX_ANY = 8;
      public readonly static uint CRYPT_STRING_BASE64X509CRLHEADER = 9;
      public readonly static uint CRYPT_STRING_HEXADDR = 10;
      public readonly static uint CRYPT_STRING_HEXASCIIADDR = 11;
      public readonly static uint CRYPT_STRING_HEXRAW = 12;
      public readonly static uint CRYPT_STRING_HASHDATA = 0x10000000;
      public readonly static uint CRYPT_STRING_STRICT = 0x20000000;
      public readonly static uint CRYPT_STRING_NOCRLF = 0x40000000;
      public readonly static uint CRYPT_STRING_NOCR = 0x80000000;

      /// <summary>
      /// CharSet.Auto means Unicode on Windows, matching the explicit W entry point. SetLastError =
      /// true keeps the Win32 error code for Marshal.GetLastWin32Error after a false return. The
      /// provider handle written to phProv must later go to CryptReleaseContext.
      /// </summary>
      [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptAcquireContext(ref nuint phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

      /// <summary>
      /// dwFlags must be zero. Every key and hash made from the context should be destroyed before
      /// it is released.
      /// </summary>
      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptReleaseContext(nuint hProv, uint dwFlags);

      /// <summary>
      /// Writes either a CryptoAPI provider handle or an NCrypt key handle, depending on the
      /// ALLOW/PREFER/ONLY flags; pdwKeySpec tells which kind came back. The caller releases the
      /// handle only when pfCallerFreeProvOrNCryptKey returns true.
      /// </summary>
      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptAcquireCertificatePrivateKey(nuint pCert, uint dwFlags, nuint pvParameters, ref nuint phCryptProvOrNCryptKey, ref uint pdwKeySpec, ref bool pfCallerFreeProvOrNCryptKey);

      /// <summary>
      /// hKey is zero for a plain, non-keyed hash. The handle from phHash must be freed with
      /// CryptDestroyHash.
      /// </summary>
      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptCreateHash(nuint hProv, uint Algid, nuint hKey, uint dwFlags, ref nuint phHash);

      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptDestroyHash(nuint hHash);

      /// <summary>
      /// Two-call pattern: pass null for pbSignature to get the needed size in pdwSigLen, allocate
      /// that many bytes, then call again. The signature comes back in little-endian byte order,
      /// the reverse of the usual PKCS #1 order. sDescription should be null.
      /// </summary>
      [DllImport("advapi32.dll", EntryPoint = "CryptSignHashW", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptSignHash(nuint hHash, uint dwKeySpec, string sDescription, uint dwFlags,
         [In, Out]  byte[] pbSignature, ref uint pdwSigLen);

      /// <summary>
      /// hPubKey usually comes from CryptImportPublicKeyInfo or CryptImportKey. The signature must
      /// be in the same little-endian order that CryptSignHash produces.
      /// </summary>
      [DllImport("advapi32.dll", EntryPoint = "CryptVerifySignatureW", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptVerifySignature(nuint hHash, byte[] pbSignature, uint dwSigLen, nuint hPubKey, string sDescription, uint dwFlags);

      /// <summary>
      /// Can be called repeatedly to feed data in pieces. Once the hash value has been read or
      /// signed, the hash is finalized and further data is rejected.
      /// </summary>
      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptHashData(nuint hHash, byte[] pbData, uint dwDataLen, uint dwFlags);

      /// <summary>
      /// Same two-call sizing as CryptSignHash. pdwDataLen is both the buffer size going in and the
      /// bytes written coming out.
      /// </summary>
      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptGetHashParam(nuint hHash, uint dwParam, [In, Out] byte[] pbData, ref uint pdwDataLen, uint dwFlags);

      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptGenKey(nuint hProv, uint Algid, uint dwFlags, ref nuint phKey);

      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptDestroyKey(nuint hKey);

      /// <summary>
      /// pdwReserved must be zero. The duplicate is independent and needs its own CryptDestroyKey.
      /// </summary>
      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptDuplicateKey(nuint hKey, nuint pdwReserved, uint dwFlags, ref nuint phKey);

      /// <summary>
      /// hPubKey is zero for plain public or private blobs and names the unwrapping key for a
      /// SIMPLEBLOB.
      /// </summary>
      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptImportKey(nuint hProv, byte[] pbData, uint dwDataLen, nuint hPubKey, uint dwFlags, ref nuint phKey);

      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptGetUserKey(nuint hProv, uint dwKeySpec, ref nuint phUserKey);

      /// <summary>
      /// Two-call sizing applies; pass null pbData first to learn the blob length.
      /// </summary>
      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptExportKey(nuint hKey, nuint hExpKey, uint dwBlobType, uint dwFlags,
         [In, Out]  byte[] pbData, ref uint pdwDataLen);

      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptGetKeyParam(nuint hKey, uint dwParam, [In, Out] byte[] pbData, ref uint pdwDataLen, uint dwFlags);

      /// <summary>
      /// pInfo must hold an encoded-layout public key info structure, such as bytes produced by
      /// CryptExportPublicKeyInfo.
      /// </summary>
      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptImportPublicKeyInfo(nuint hCryptProv, uint dwCertEncodingType, byte[] pInfo, ref nuint phKey);

      /// <summary>
      /// Two-call sizing applies through pcbInfo.
      /// </summary>
      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptExportPublicKeyInfo(nuint hCryptProvOrNCryptKey, uint dwKeySpec, uint dwCertEncodingType,
            [In, Out] byte[] pInfo, ref uint pcbInfo);

      /// <summary>
      /// Two-call sizing: null pvStructInfo returns the needed size in pcbStructInfo.
      /// lpszStructType takes one of the nuint structure ids above.
      /// </summary>
      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptDecodeObject(uint dwCertEncodingType, nuint lpszStructType, byte[] pbEncoded, uint cbEncoded,
            uint dwFlags, [In, Out] byte[] pvStructInfo, ref uint pcbStructInfo);

      /// <summary>
      /// pDecodePara is zero unless the caller supplies custom allocation callbacks.
      /// </summary>
      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptDecodeObjectEx(uint dwCertEncodingType, nuint lpszStructType, byte[] pbEncoded,
            uint cbEncoded, uint dwFlags, nuint pDecodePara, [In, Out] byte[] pvStructInfo, ref uint pcbStructInfo);

      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptEncodeObject(uint dwCertEncodingType, nuint lpszStructType, byte[] pvStructInfo,
         [In, Out] byte[] pbEncoded, ref uint pcbEncoded);

      /// <summary>
      /// Same sizing pattern as CryptEncodeObject; pEncodePara is normally zero.
      /// </summary>
      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptEncodeObjectEx(uint dwCertEncodingType, nuint lpszStructType,
         byte[] pvStructInfo, uint dwFlags, nuint pEncodePara, [In, Out] byte[] pvEncoded, ref uint pcbEncoded);

      /// <summary>
      /// cchString = 0 means the string is null-terminated. pdwSkip receives the number of
      /// characters skipped before the data (such as a header line), and pdwFlags the format
      /// actually found.
      /// </summary>
      [DllImport("Crypt32.dll", EntryPoint = "CryptStringToBinaryW", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptStringToBinary(string pszString, uint cchString, uint dwFlags,
         [In, Out] byte[] pbBinary, ref uint pcbBinary, ref uint pdwSkip, ref uint pdwFlags);

      /// <summary>
      /// pcchString counts UTF-16 characters including the terminator. Call first with a null
      /// builder to learn it, then pass a StringBuilder with at least that capacity.
      /// </summary>
      [DllImport("Crypt32.dll", EntryPoint = "CryptBinaryToStringW", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CryptBinaryToString(byte[] pbBinary, uint cbBinary, uint dwFlags,
         [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszString, ref uint pcchString);

      /// <summary>
      /// Takes the PFX bytes through a CRYPT_DATA_BLOB whose pbData the caller allocates and frees,
      /// e.g. with getIntPtr. It returns a store handle, or zero on failure, to be closed with
      /// CertCloseStore.
      /// </summary>
      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern nuint PFXImportCertStore(ref CRYPT_DATA_BLOB pPFX,
         [MarshalAs(UnmanagedType.LPWStr)] string szPassword, uint dwFlags);

      /// <summary>
      /// To enumerate matches, pass the previous result as pPrevCertContext; the API frees that
      /// previous context. Zero is returned when nothing more matches, with CRYPT_E_NOT_FOUND as
      /// the last error.
      /// </summary>
      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern nuint CertFindCertificateInStore(nuint hCertStore, uint dwCertEncodingType, uint dwFindFlags,
            uint dwFindType, byte[] pvFindPara, nuint pPrevCertContext);

      /// <summary>
      /// Two-call sizing through cbData; a false return with CRYPT_E_NOT_FOUND means the
      /// certificate lacks the property.
      /// </summary>
      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CertGetCertificateContextProperty(nuint pCertContext, uint dwPropId,
         [Out] byte[] pvData, ref uint cbData);

      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CertCloseStore(nuint hCertStore, uint dwFlags);

      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool CertFreeCertificateContext(nuint pCertContext);

      /// <summary>
      /// Returns the same context with its reference count raised, so every duplicate needs its own
      /// CertFreeCertificateContext.
      /// </summary>
      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern nuint CertDuplicateCertificateContext(nuint pCertContext);

      /// <summary>
      /// Likewise adds a reference to the store, balanced by one CertCloseStore per duplicate.
      /// </summary>
      [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern nuint CertDuplicateStore(nuint pStore);

      /// <summary>
      /// Copies size bytes out of unmanaged memory into a new array. It does not free input, which
      /// stays owned by whoever allocated it; size = 0 yields an empty array.
      /// </summary>
      public static byte[] getBytes(IntPtr input, uint size)
      {
         byte[] destination = new byte[size];
         Marshal.Copy(input, destination, 0, destination.Length);
         return destination;
      }

      /// <summary>
      /// Allocates unmanaged memory with AllocHGlobal and copies the array into it. The caller owns
      /// the block and must release it with Marshal.FreeHGlobal, e.g. after filling
      /// CRYPT_DATA_BLOB.pbData and calling PFXImportCertStore.
      /// </summary>
      public static IntPtr getIntPtr(byte[] input)
      {
         IntPtr ptrDest = Marshal.AllocHGlobal(input.Length);
         Marshal.Copy(input, 0, ptrDest, input.Length);
         return ptrDest;
      }

      /// <summary>
      /// Marshals a structure into a temporary unmanaged buffer, copies that buffer into a managed
      /// array and frees the buffer. For a CRYPT_KEY_PROV_INFO on a 64-bit process the size is 48
      /// bytes, and the string fields appear as native addresses rather than text.
      /// </summary>
      public static byte[] getBytes(object input)
      {
         int size;
         IntPtr ptrDest;
         byte[] destination;

         size = Marshal.SizeOf(input);
         destination = new byte[size];
         ptrDest = Marshal.AllocHGlobal(size);
         // The memory is new, so there is no old structure for StructureToPtr to delete.
         Marshal.StructureToPtr(input, ptrDest, false);
         Marshal.Copy(ptrDest, destination, 0, size);
         Marshal.FreeHGlobal(ptrDest);
         return destination;
      }

      /// <summary>
      /// The size comes from the marshaled size of default(T), so T is expected to be a struct. arr
      /// must hold at least that many bytes or Marshal.Copy throws; any extra bytes are ignored.
      /// The bytes are copied into a temporary unmanaged buffer, read back as T with PtrToStructure
      /// and the buffer is freed.
      /// </summary>
      public static T fromBytes<T>(byte[] arr)
      {
         T obj = default(T);
         int rawsize = Marshal.SizeOf((object)obj);
         IntPtr buffer = Marshal.AllocHGlobal(rawsize);
         Marshal.Copy(arr, 0, buffer, rawsize);
         obj = (T)Marshal.PtrToStructure(buffer, obj.GetType());
         Marshal.FreeHGlobal(buffer);
         return obj;
      }

      /// <summary>
      /// Byte count plus pointer pair passed by reference to PFXImportCertStore. cbData must match
      /// the length of the block at pbData, and that block must stay allocated for the whole call.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      public struct CRYPT_DATA_BLOB
      {
         public uint cbData;
         public System.IntPtr pbData;
      }
   }
}
