/*
 * Declares Windows CryptoAPI constants and P/Invoke signatures, plus helpers that move bytes and
 * structures between managed arrays and unmanaged memory. Provider, hash, key, store and
 * certificate handles travel as pointer-sized UIntPtr values. A handle got from an acquire,
 * create, generate, import, duplicate or find call is given back through its release, destroy,
 * close or free counterpart, with hashes and keys going before their provider. Calls that fill a
 * byte[] are made twice: once with a null buffer so the ref length reports the size, then with an
 * array of that size.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Static members only; no state is kept between calls beyond the readonly fields, which are set
/// once when the type is initialized.
/// </summary>
internal class CryptApi {
    /// <summary>
    /// CRYPT_DECODE_ALLOC_FLAG and CRYPT_ENCODE_ALLOC_FLAG carry the same value, 0x00008000; the
    /// first goes to CryptDecodeObjectEx, the second to CryptEncodeObjectEx.
    /// </summary>
    public static readonly uint CRYPT_DECODE_ALLOC_FLAG = 0x00008000;
    /// <summary>
    /// Either flag tells the encode or decode call to allocate its own output and hand back a
    /// pointer to it instead of filling a caller buffer; memory got this way is released with
    /// LocalFree.
    /// </summary>
    public static readonly uint CRYPT_ENCODE_ALLOC_FLAG = 0x00008000;
    /// <summary>
    /// Matches every certificate, so CertFindCertificateInStore walks the whole store one context
    /// at a time.
    /// </summary>
    public static readonly uint CERT_FIND_ANY = 0;
    /// <summary>
    /// These find types pack a compare code in the high 16 bits over 7 in the low bits: 524295 is 8
    /// &lt;&lt; 16 | 7, and 131079 on the next line is 2 &lt;&lt; 16 | 7.
    /// </summary>
    public static readonly uint CERT_FIND_SUBJECT_STR = 524295;
    public static readonly uint CERT_FIND_SUBJECT_NAME = 131079;
    /// <summary>
    /// Property id passed to CertGetCertificateContextProperty to read a KeyProviderInfo for the
    /// certificate's private key.
    /// </summary>
    public static readonly uint CERT_KEY_PROV_INFO_PROP_ID = 2;
    /// <summary>
    /// An HRESULT above int.MaxValue, kept as uint, so a Win32 error code compared with it must be
    /// cast to uint first; CertFindCertificateInStore reports it when no further certificate
    /// matches.
    /// </summary>
    public static readonly uint CRYPT_E_NOT_FOUND = 0x80092004;
    /// <summary>
    /// CryptAcquireCertificatePrivateKey flags, OR-ed into dwFlags; with the cache flag the handle
    /// stays tied to the certificate context, and pfCallerFreeProv comes back false so the caller
    /// does not release it.
    /// </summary>
    public static readonly uint CRYPT_ACQUIRE_CACHE_FLAG = 1;
    public static readonly uint CRYPT_ACQUIRE_USE_PROV_INFO_FLAG = 2;
    public static readonly uint CRYPT_ACQUIRE_COMPARE_KEY_FLAG = 4;
    public static readonly uint CRYPT_ACQUIRE_NO_HEALING = 8;
    public static readonly uint CRYPT_ACQUIRE_SILENT_FLAG = 64;
    /// <summary>
    /// 458752 is 0x70000, the OR of the three flags that follow: 65536 + 131072 + 262144.
    /// </summary>
    public static readonly uint CRYPT_ACQUIRE_NCRYPT_KEY_FLAGS_MASK = 458752;
    public static readonly uint CRYPT_ACQUIRE_ALLOW_NCRYPT_KEY_FLAG = 65536;
    public static readonly uint CRYPT_ACQUIRE_PREFER_NCRYPT_KEY_FLAG = 131072;
    public static readonly uint CRYPT_ACQUIRE_ONLY_NCRYPT_KEY_FLAG = 262144;
    /// <summary>
    /// ALG_ID values for CryptCreateHash, 0x8004 and 0x800C: both carry the hash class bits 0x8000
    /// and differ in the low sub-id.
    /// </summary>
    public static readonly uint CALG_SHA1 = 32772;
    public static readonly uint CALG_SHA_256 = 32780;
    /// <summary>
    /// The CryptGetKeyParam parameters form a plain count from 1 to 44.
    /// </summary>
    public static readonly uint KP_IV = 1;
    public static readonly uint KP_SALT = 2;
    public static readonly uint KP_PADDING = 3;
    public static readonly uint KP_MODE = 4;
    public static readonly uint KP_MODE_BITS = 5;
    public static readonly uint KP_PERMISSIONS = 6;
    public static readonly uint KP_ALGID = 7;
    public static readonly uint KP_BLOCKLEN = 8;
    public static readonly uint KP_KEYLEN = 9;
    public static readonly uint KP_SALT_EX = 10;
    public static readonly uint KP_P = 11;
    public static readonly uint KP_G = 12;
    public static readonly uint KP_Q = 13;
    public static readonly uint KP_X = 14;
    public static readonly uint KP_Y = 15;
    public static readonly uint KP_RA = 16;
    public static readonly uint KP_RB = 17;
    public static readonly uint KP_INFO = 18;
    public static readonly uint KP_EFFECTIVE_KEYLEN = 19;
    public static readonly uint KP_SCHANNEL_ALG = 20;
    public static readonly uint KP_CLIENT_RANDOM = 21;
    public static readonly uint KP_SERVER_RANDOM = 22;
    public static readonly uint KP_RP = 23;
    public static readonly uint KP_PRECOMP_MD5 = 24;
    public static readonly uint KP_PRECOMP_SHA = 25;
    public static readonly uint KP_CERTIFICATE = 26;
    public static readonly uint KP_CLEAR_KEY = 27;
    public static readonly uint KP_PUB_EX_LEN = 28;
    public static readonly uint KP_PUB_EX_VAL = 29;
    public static readonly uint KP_KEYVAL = 30;
    public static readonly uint KP_ADMIN_PIN = 31;
    public static readonly uint KP_KEYEXCHANGE_PIN = 32;
    public static readonly uint KP_SIGNATURE_PIN = 33;
    public static readonly uint KP_PREHASH = 34;
    public static readonly uint KP_ROUNDS = 35;
    public static readonly uint KP_OAEP_PARAMS = 36;
    public static readonly uint KP_CMS_KEY_INFO = 37;
    public static readonly uint KP_CMS_DH_KEY_INFO = 38;
    public static readonly uint KP_PUB_PARAMS = 39;
    public static readonly uint KP_VERIFY_PARAMS = 40;
    public static readonly uint KP_HIGHEST_VERSION = 41;
    public static readonly uint KP_GET_USE_COUNT = 42;
    public static readonly uint KP_PIN_ID = 43;
    public static readonly uint KP_PIN_INFO = 44;
    /// <summary>
    /// Encoding-type values for dwCertEncodingType; certificate and message calls accept the X509
    /// and PKCS_7 forms OR-ed together, as 1 | 65536 = 65537.
    /// </summary>
    public static readonly uint CRYPT_ASN_ENCODING = 1;
    public static readonly uint CRYPT_NDR_ENCODING = 2;
    public static readonly uint X509_ASN_ENCODING = 1;
    public static readonly uint X509_NDR_ENCODING = 2;
    public static readonly uint PKCS_7_ASN_ENCODING = 65536;
    public static readonly uint PKCS_7_NDR_ENCODING = 131072;
    /// <summary>
    /// Provider types for dwProvType of CryptAcquireContextW; the type must match the provider
    /// named in pszProvider, or the call fails.
    /// </summary>
    public static readonly uint PROV_RSA_FULL = 1;
    public static readonly uint PROV_RSA_SIG = 2;
    public static readonly uint PROV_DSS = 3;
    public static readonly uint PROV_FORTEZZA = 4;
    public static readonly uint PROV_MS_EXCHANGE = 5;
    public static readonly uint PROV_SSL = 6;
    public static readonly uint PROV_RSA_SCHANNEL = 12;
    public static readonly uint PROV_DSS_DH = 13;
    public static readonly uint PROV_EC_ECDSA_SIG = 14;
    public static readonly uint PROV_EC_ECNRA_SIG = 15;
    public static readonly uint PROV_EC_ECDSA_FULL = 16;
    public static readonly uint PROV_EC_ECNRA_FULL = 17;
    public static readonly uint PROV_DH_SCHANNEL = 18;
    public static readonly uint PROV_SPYRUS_LYNKS = 20;
    public static readonly uint PROV_RNG = 21;
    public static readonly uint PROV_INTEL_SEC = 22;
    public static readonly uint PROV_REPLACE_OWF = 23;
    /// <summary>
    /// The type that pairs with MS_ENH_RSA_AES_PROV and supports CALG_SHA_256 hashes.
    /// </summary>
    public static readonly uint PROV_RSA_AES = 24;

    /// <summary>
    /// Provider names, read through StringTable.bfd when the type is first used; they go to
    /// pszProvider, where null picks the default provider for the type.
    /// </summary>
    public static readonly string MS_DEF_PROV = StringTable.bfd(10384);
    public static readonly string MS_ENHANCED_PROV = StringTable.bfd(10327);
    public static readonly string MS_STRONG_PROV = StringTable.bfd(10271);
    public static readonly string MS_DEF_RSA_SIG_PROV = StringTable.bfd(10673);
    public static readonly string MS_DEF_RSA_SCHANNEL_PROV = StringTable.bfd(9436);
    public static readonly string MS_DEF_DSS_PROV = StringTable.bfd(9390);
    public static readonly string MS_DEF_DSS_DH_PROV = StringTable.bfd(9348);
    public static readonly string MS_ENH_DSS_DH_PROV = StringTable.bfd(9265);
    public static readonly string MS_DEF_DH_SCHANNEL_PROV = StringTable.bfd(9717);
    public static readonly string MS_SCARD_PROV = StringTable.bfd(9670);
    public static readonly string MS_ENH_RSA_AES_PROV = StringTable.bfd(9628);

    /// <summary>
    /// CryptAcquireContext flags, and PFXImportCertStore's PKCS12_NO_PERSIST_KEY.
    /// </summary>
    public static readonly uint CRYPT_VERIFYCONTEXT = 0xF0000000;
    /// <summary>
    /// These may be OR-ed with one another; CRYPT_VERIFYCONTEXT needs a null container name and
    /// gives a context with no persisted keys, while CRYPT_NEWKEYSET creates the named container
    /// and fails if it already exists.
    /// </summary>
    public static readonly uint CRYPT_NEWKEYSET = 0x00000008;
    /// <summary>
    /// With this flag the call deletes the container and leaves no usable handle in phProv.
    /// </summary>
    public static readonly uint CRYPT_DELETEKEYSET = 0x00000010;
    /// <summary>
    /// Selects the machine key store instead of the current user's, e.g. CRYPT_NEWKEYSET |
    /// CRYPT_MACHINE_KEYSET = 0x28.
    /// </summary>
    public static readonly uint CRYPT_MACHINE_KEYSET = 0x00000020;
    /// <summary>
    /// Forbids any user interface; a call that would need one fails instead.
    /// </summary>
    public static readonly uint CRYPT_SILENT = 0x00000040;
    /// <summary>
    /// For PFXImportCertStore: keys from the PFX are kept in memory only, not written to a
    /// container; its value equals the allocation flags, but each is read only by its own function.
    /// </summary>
    public static readonly uint PKCS12_NO_PERSIST_KEY = 0x00008000;

    /// <summary>
    /// Predefined structure types for lpszStructType: the encode and decode calls take a string
    /// pointer there, and a small integer with zero high bits stands for a built-in type, so these
    /// are UIntPtr values rather than strings.
    /// </summary>
    public static readonly UIntPtr CRYPT_ENCODE_DECODE_NONE = new UIntPtr(0);
    public static readonly UIntPtr X509_CERT = new UIntPtr(1);
    public static readonly UIntPtr X509_CERT_TO_BE_SIGNED = new UIntPtr(2);
    public static readonly UIntPtr X509_CERT_CRL_TO_BE_SIGNED = new UIntPtr(3);
    public static readonly UIntPtr X509_CERT_REQUEST_TO_BE_SIGNED = new UIntPtr(4);
    public static readonly UIntPtr X509_EXTENSIONS = new UIntPtr(5);
    public static readonly UIntPtr X509_NAME_VALUE = new UIntPtr(6);
    public static readonly UIntPtr X509_NAME = new UIntPtr(7);
    public static readonly UIntPtr X509_PUBLIC_KEY_INFO = new UIntPtr(8);
    public static readonly UIntPtr X509_AUTHORITY_KEY_ID = new UIntPtr(9);
    public static readonly UIntPtr X509_KEY_ATTRIBUTES = new UIntPtr(10);
    public static readonly UIntPtr X509_KEY_USAGE_RESTRICTION = new UIntPtr(11);
    public static readonly UIntPtr X509_ALTERNATE_NAME = new UIntPtr(12);
    public static readonly UIntPtr X509_BASIC_CONSTRAINTS = new UIntPtr(13);
    public static readonly UIntPtr X509_KEY_USAGE = new UIntPtr(14);
    public static readonly UIntPtr X509_BASIC_CONSTRAINTS2 = new UIntPtr(15);
    public static readonly UIntPtr X509_CERT_POLICIES = new UIntPtr(16);
    public static readonly UIntPtr PKCS_UTC_TIME = new UIntPtr(17);
    public static readonly UIntPtr PKCS_TIME_REQUEST = new UIntPtr(18);
    public static readonly UIntPtr RSA_CSP_PUBLICKEYBLOB = new UIntPtr(19);
    public static readonly UIntPtr X509_UNICODE_NAME = new UIntPtr(20);
    public static readonly UIntPtr X509_KEYGEN_REQUEST_TO_BE_SIGNED = new UIntPtr(21);
    public static readonly UIntPtr PKCS_ATTRIBUTE = new UIntPtr(22);
    public static readonly UIntPtr PKCS_CONTENT_INFO_SEQUENCE_OF_ANY = new UIntPtr(23);
    public static readonly UIntPtr X509_UNICODE_NAME_VALUE = new UIntPtr(24);
    /// <summary>
    /// Aliases copy an earlier field; static initializers run in textual order, so the source field
    /// must be declared above its alias, or the alias would read a zero UIntPtr.
    /// </summary>
    public static readonly UIntPtr X509_ANY_STRING = X509_NAME_VALUE;
    public static readonly UIntPtr X509_UNICODE_ANY_STRING = X509_UNICODE_NAME_VALUE;
    public static readonly UIntPtr X509_OCTET_STRING = new UIntPtr(25);
    public static readonly UIntPtr X509_BITS = new UIntPtr(26);
    public static readonly UIntPtr X509_INTEGER = new UIntPtr(27);
    public static readonly UIntPtr X509_MULTI_BYTE_INTEGER = new UIntPtr(28);
    public static readonly UIntPtr X509_ENUMERATED = new UIntPtr(29);
    public static readonly UIntPtr X509_CHOICE_OF_TIME = new UIntPtr(30);
    public static readonly UIntPtr X509_AUTHORITY_KEY_ID2 = new UIntPtr(31);
    public static readonly UIntPtr X509_AUTHORITY_INFO_ACCESS = new UIntPtr(32);
    /// <summary>
    /// X509_SUBJECT_INFO_ACCESS reuses 32 and X509_CRL_REASON_CODE reuses 29, so each shares its
    /// encoder and decoder with the field it copies.
    /// </summary>
    public static readonly UIntPtr X509_SUBJECT_INFO_ACCESS = X509_AUTHORITY_INFO_ACCESS;
    public static readonly UIntPtr X509_CRL_REASON_CODE = X509_ENUMERATED;
    public static readonly UIntPtr PKCS_CONTENT_INFO = new UIntPtr(33);
    public static readonly UIntPtr X509_SEQUENCE_OF_ANY = new UIntPtr(34);
    public static readonly UIntPtr X509_CRL_DIST_POINTS = new UIntPtr(35);
    public static readonly UIntPtr X509_ENHANCED_KEY_USAGE = new UIntPtr(36);
    public static readonly UIntPtr PKCS_CTL = new UIntPtr(37);
    public static readonly UIntPtr X509_MULTI_BYTE_UINT = new UIntPtr(38);
    /// <summary>
    /// X509_DSS_PUBLICKEY and, further down, X509_DH_PUBLICKEY both equal X509_MULTI_BYTE_UINT, 38.
    /// </summary>
    public static readonly UIntPtr X509_DSS_PUBLICKEY = X509_MULTI_BYTE_UINT;
    public static readonly UIntPtr X509_DSS_PARAMETERS = new UIntPtr(39);
    public static readonly UIntPtr X509_DSS_SIGNATURE = new UIntPtr(40);
    public static readonly UIntPtr PKCS_RC2_CBC_PARAMETERS = new UIntPtr(41);
    public static readonly UIntPtr PKCS_SMIME_CAPABILITIES = new UIntPtr(42);
    /// <summary>
    /// Built as a new UIntPtr rather than copied from PKCS_SMIME_CAPABILITIES, but it carries the
    /// same value, 42.
    /// </summary>
    public static readonly UIntPtr X509_QC_STATEMENTS_EXT = new UIntPtr(42);
    public static readonly UIntPtr PKCS_RSA_PRIVATE_KEY = new UIntPtr(43);
    public static readonly UIntPtr PKCS_PRIVATE_KEY_INFO = new UIntPtr(44);
    public static readonly UIntPtr PKCS_ENCRYPTED_PRIVATE_KEY_INFO = new UIntPtr(45);
    public static readonly UIntPtr X509_PKIX_POLICY_QUALIFIER_USERNOTICE = new UIntPtr(46);
    public static readonly UIntPtr X509_DH_PUBLICKEY = X509_MULTI_BYTE_UINT;
    public static readonly UIntPtr X509_DH_PARAMETERS = new UIntPtr(47);
    public static readonly UIntPtr PKCS_ATTRIBUTES = new UIntPtr(48);
    public static readonly UIntPtr PKCS_SORTED_CTL = new UIntPtr(49);
    /// <summary>
    /// Built as a new UIntPtr with the same value as X509_DH_PARAMETERS.
    /// </summary>
    public static readonly UIntPtr X509_ECC_SIGNATURE = new UIntPtr(47);
    public static readonly UIntPtr X942_DH_PARAMETERS = new UIntPtr(50);
    public static readonly UIntPtr X509_BITS_WITHOUT_TRAILING_ZEROES = new UIntPtr(51);
    public static readonly UIntPtr X942_OTHER_INFO = new UIntPtr(52);
    public static readonly UIntPtr X509_CERT_PAIR = new UIntPtr(53);
    public static readonly UIntPtr X509_ISSUING_DIST_POINT = new UIntPtr(54);
    public static readonly UIntPtr X509_NAME_CONSTRAINTS = new UIntPtr(55);
    public static readonly UIntPtr X509_POLICY_MAPPINGS = new UIntPtr(56);
    public static readonly UIntPtr X509_POLICY_CONSTRAINTS = new UIntPtr(57);
    public static readonly UIntPtr X509_CROSS_CERT_DIST_POINTS = new UIntPtr(58);
    public static readonly UIntPtr CMC_DATA = new UIntPtr(59);
    public static readonly UIntPtr CMC_RESPONSE = new UIntPtr(60);
    public static readonly UIntPtr CMC_STATUS = new UIntPtr(61);
    public static readonly UIntPtr CMC_ADD_EXTENSIONS = new UIntPtr(62);
    public static readonly UIntPtr CMC_ADD_ATTRIBUTES = new UIntPtr(63);
    public static readonly UIntPtr X509_CERTIFICATE_TEMPLATE = new UIntPtr(64);
    public static readonly UIntPtr OCSP_SIGNED_REQUEST = new UIntPtr(65);
    public static readonly UIntPtr OCSP_REQUEST = new UIntPtr(66);
    public static readonly UIntPtr OCSP_RESPONSE = new UIntPtr(67);
    public static readonly UIntPtr OCSP_BASIC_SIGNED_RESPONSE = new UIntPtr(68);
    public static readonly UIntPtr OCSP_BASIC_RESPONSE = new UIntPtr(69);
    public static readonly UIntPtr X509_LOGOTYPE_EXT = new UIntPtr(70);
    public static readonly UIntPtr X509_BIOMETRIC_EXT = new UIntPtr(71);
    public static readonly UIntPtr CNG_RSA_PUBLIC_KEY_BLOB = new UIntPtr(72);
    public static readonly UIntPtr X509_OBJECT_IDENTIFIER = new UIntPtr(73);
    public static readonly UIntPtr X509_ALGORITHM_IDENTIFIER = new UIntPtr(74);
    public static readonly UIntPtr PKCS_RSA_SSA_PSS_PARAMETERS = new UIntPtr(75);
    public static readonly UIntPtr PKCS_RSAES_OAEP_PARAMETERS = new UIntPtr(76);
    public static readonly UIntPtr ECC_CMS_SHARED_INFO = new UIntPtr(77);
    /// <summary>
    /// These two take 500 and 501, outside the run from 0 to 77 above.
    /// </summary>
    public static readonly UIntPtr PKCS7_SIGNER_INFO = new UIntPtr(500);
    public static readonly UIntPtr CMS_SIGNER_INFO = new UIntPtr(501);

    /// <summary>
    /// CryptGenKey flags, CRYPT_EXPORTABLE to RSA2028BIT_KEY, are single-bit values that may be
    /// OR-ed together; CRYPT_RECIPIENT and CRYPT_INITIATOR repeat the bits of CRYPT_NO_SALT and
    /// CRYPT_PREGEN.
    /// </summary>
    public static readonly uint CRYPT_EXPORTABLE = 0x00000001;
    public static readonly uint CRYPT_USER_PROTECTED = 0x00000002;
    public static readonly uint CRYPT_CREATE_SALT = 0x00000004;
    public static readonly uint CRYPT_UPDATE_KEY = 0x00000008;
    public static readonly uint CRYPT_NO_SALT = 0x00000010;
    public static readonly uint CRYPT_PREGEN = 0x00000040;
    public static readonly uint CRYPT_RECIPIENT = 0x00000010;
    public static readonly uint CRYPT_INITIATOR = 0x00000040;
    /// <summary>
    /// From here the values are written in decimal, powers of two from 128 to 32768, one bit each.
    /// </summary>
    public static readonly uint CRYPT_ONLINE = 128;
    public static readonly uint CRYPT_SF = 256;
    public static readonly uint CRYPT_CREATE_IV = 512;
    public static readonly uint CRYPT_KEK = 1024;
    public static readonly uint CRYPT_DATA_KEY = 2048;
    public static readonly uint CRYPT_VOLATILE = 4096;
    public static readonly uint CRYPT_SGCKEY = 8192;
    public static readonly uint CRYPT_ARCHIVABLE = 16384;
    public static readonly uint CRYPT_FORCE_KEY_PROTECTION_HIGH = 32768;
    /// <summary>
    /// The upper 16 bits of CryptGenKey's dwFlags carry a key length in bits: 0x04000000 &gt;&gt;
    /// 16 is 0x0400, 1024, and 0x08000000 &gt;&gt; 16 is 0x0800, 2048; OR it with the low flags,
    /// e.g. RSA1024BIT_KEY | CRYPT_EXPORTABLE = 0x04000001.
    /// </summary>
    public static readonly uint RSA1024BIT_KEY = 0x04000000;
    public static readonly uint RSA2028BIT_KEY = 0x08000000;
    /// <summary>
    /// Blob types for dwBlobType of CryptExportKey; CryptImportKey reads the type from the blob's
    /// own header instead.
    /// </summary>
    public static readonly uint SIMPLEBLOB = 1;
    public static readonly uint PUBLICKEYBLOB = 6;
    public static readonly uint PRIVATEKEYBLOB = 7;
    public static readonly uint PLAINTEXTKEYBLOB = 8;
    public static readonly uint OPAQUEKEYBLOB = 9;
    public static readonly uint PUBLICKEYBLOBEX = 10;
    public static readonly uint SYMMETRICWRAPKEYBLOB = 11;
    public static readonly uint KEYSTATEBLOB = 12;
    /// <summary>
    /// Key specs naming the two key pairs a container can hold; passed as dwKeySpec to
    /// CryptGetUserKey, CryptSignHashW and CryptExportPublicKeyInfo, and returned through
    /// pdwKeySpec.
    /// </summary>
    public static readonly uint AT_KEYEXCHANGE = 1;
    public static readonly uint AT_SIGNATURE = 2;
    /// <summary>
    /// Format codes 0 to 12 choose one form each; the flags from 0x10000000 up are OR-ed onto a
    /// format, e.g. CRYPT_STRING_BASE64 | CRYPT_STRING_NOCRLF = 0x40000001.
    /// </summary>
    public static readonly uint CRYPT_STRING_BASE64HEADER = 0;
    public static readonly uint CRYPT_STRING_BASE64 = 1;
    public static readonly uint CRYPT_STRING_BINARY = 2;
    public static readonly uint CRYPT_STRING_BASE64REQUESTHEADER = 3;
    public static readonly uint CRYPT_STRING_HEX = 4;
    public static readonly uint CRYPT_STRING_HEXASCII = 5;
    public static readonly uint CRYPT_STRING_BASE64_ANY = 6;
    public static readonly uint CRYPT_STRING_ANY = 7;
    public static readonly uint CRYPT_STRING_HEX_ANY = 8;
    public static readonly uint CRYPT_STRING_BASE64X509CRLHEADER = 9;
    public static readonly uint CRYPT_STRING_HEXADDR = 10;
    public static readonly uint CRYPT_STRING_HEXASCIIADDR = 11;
    public static readonly uint CRYPT_STRING_HEXRAW = 12;
    public static readonly uint CRYPT_STRING_HASHDATA = 0x10000000;
    public static readonly uint CRYPT_STRING_STRICT = 0x20000000;
    public static readonly uint CRYPT_STRING_NOCRLF = 0x40000000;
    /// <summary>
    /// Ends lines with a bare LF instead of CR LF.
    /// </summary>
    public static readonly uint CRYPT_STRING_NOCR = 0x80000000;

    /// <summary>
    /// Same layout as the native CRYPT_DATA_BLOB, a byte count then a pointer; sequential layout
    /// pads Size to pointer alignment, so Marshal.SizeOf gives 8 in a 32-bit process and 16 in a
    /// 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DataBlob {
        /// <summary>
        /// A count of bytes at Data; Data must point to unmanaged memory, such as from
        /// CopyToUnmanaged, that stays valid for the whole call.
        /// </summary>
        public uint Size;

        public IntPtr Data;
    }

    /// <summary>
    /// Field order mirrors the native CRYPT_KEY_PROV_INFO; the two LPWStr fields marshal as
    /// pointers to null-terminated UTF-16 strings, so the struct is not blittable and must pass
    /// through the Marshal structure calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct KeyProviderInfo { // CRYPT_KEY_PROV_INFO
        [MarshalAs(UnmanagedType.LPWStr)] public String ContainerName;
        [MarshalAs(UnmanagedType.LPWStr)] public String ProviderName;
        /// <summary>
        /// One of the PROV_ values.
        /// </summary>
        public UInt32 ProviderType;
        /// <summary>
        /// May carry CRYPT_MACHINE_KEYSET or CRYPT_SILENT.
        /// </summary>
        public UInt32 KeyFlags;
        /// <summary>
        /// Number of entries in the native array at ParamList; marshalling does not copy or free
        /// that array.
        /// </summary>
        public UInt32 ParamCount;
        public IntPtr ParamList;
        /// <summary>
        /// AT_KEYEXCHANGE or AT_SIGNATURE.
        /// </summary>
        public UInt32 KeySpec;
    }

    /// <summary>
    /// On success phProv receives the provider handle, which later goes to CryptReleaseContext; a
    /// null pszContainer names the default container, and the strings are passed as UTF-16 under
    /// CharSet.Auto.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireContextW(ref UIntPtr phProv, string pszContainer,
        string pszProvider, UInt32 dwProvType, UInt32 dwFlags);

    /// <summary>
    /// Release the hashes and keys made from this provider before calling it; dwFlags must be 0.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptReleaseContext(UIntPtr hProv, UInt32 dwFlags);

    /// <summary>
    /// pCert is a certificate context, e.g. from CertFindCertificateInStore, and pvReserved must be
    /// zero; pfCallerFreeProv marshals as a 4-byte BOOL, and when it comes back true the caller
    /// owns phCryptProv and must release it.
    /// </summary>
    [DllImport("Crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireCertificatePrivateKey(UIntPtr pCert, UInt32 dwFlags, UIntPtr pvReserved,
                        ref UIntPtr phCryptProv, ref UInt32 pdwKeySpec, ref Boolean pfCallerFreeProv);

    /// <summary>
    /// hKey is zero for plain hashes such as CALG_SHA1 and CALG_SHA_256 and is used only for keyed
    /// hashes; the handle in phHash goes to CryptDestroyHash.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptCreateHash(UIntPtr hProv, UInt32 Algid, UIntPtr hKey, UInt32 dwFlags, ref UIntPtr phHash);

    /// <summary>
    /// Call once per handle from CryptCreateHash, before releasing its provider.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptDestroyHash(UIntPtr hHash);

    /// <summary>
    /// Call first with pbSignature null to get the length in pdwSigLen, then with a buffer of that
    /// length; the hash must already hold all its data. RSA signatures come out little-endian,
    /// reversed from the big-endian PKCS#1 form.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptSignHashW", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptSignHashW(UIntPtr hHash, UInt32 dwKeySpec,
                        String sDescription, UInt32 dwFlags, [In, Out] byte[] pbSignature, ref UInt32 pdwSigLen);

    /// <summary>
    /// Returns false both for a bad signature and for other errors, and the last Win32 error tells
    /// them apart; hPubKey comes from CryptImportPublicKeyInfo, CryptImportKey or CryptGetUserKey,
    /// and pbSignature must be in the byte order CryptSignHashW produces.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptVerifySignatureW", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptVerifySignatureW(UIntPtr hHash, byte[] pbSignature, UInt32 dwSigLen, UIntPtr hPubKey,
                        String sDescription, UInt32 dwFlags);

    /// <summary>
    /// May be called repeatedly to add data in pieces; dwDataLen is the count of bytes taken from
    /// pbData and may be smaller than the array. Once the value has been read through
    /// CryptGetHashParam, the hash accepts no more data.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptHashData", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptHashData(UIntPtr hHash, byte[] pbData, UInt32 dwDataLen, UInt32 dwFlags);

    /// <summary>
    /// Asked for the hash value with a null buffer, pdwDataLen reports 20 bytes for CALG_SHA1 or 32
    /// for CALG_SHA_256; the second call fills the array.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptGetHashParam(UIntPtr hHash, UInt32 dwParam, [In, Out] byte[] pbData, ref UInt32 pdwDataLen, UInt32 dwFlags);

    /// <summary>
    /// Algid may be AT_KEYEXCHANGE or AT_SIGNATURE to make a key pair in the container, with a bit
    /// length in the upper flag bits as RSA1024BIT_KEY shows; phKey goes to CryptDestroyKey.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptGenKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptGenKey(UIntPtr hProv, UInt32 Algid, UInt32 dwFlags, ref UIntPtr phKey);

    /// <summary>
    /// Frees the handle only; a key pair stored in the container stays there.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptDestroyKey(UIntPtr hKey);

    /// <summary>
    /// pdwReserved and dwFlags must be zero; the copy is independent and needs its own
    /// CryptDestroyKey.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptDuplicateKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptDuplicateKey(UIntPtr hKey, UIntPtr pdwReserved, UInt32 dwFlags, ref UIntPtr phKey);

    /// <summary>
    /// The blob begins with a header naming its type, so one signature covers SIMPLEBLOB,
    /// PUBLICKEYBLOB and PRIVATEKEYBLOB; hPubKey is zero unless the blob is encrypted with a key.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptImportKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptImportKey(UIntPtr hProv, byte[] pbData, UInt32 dwDataLen, UIntPtr hPubKey, UInt32 dwFlags, ref UIntPtr phKey);

    /// <summary>
    /// Returns the stored key pair for dwKeySpec and fails when the container holds no key of that
    /// spec.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptGetUserKey(UIntPtr hProv, UInt32 dwKeySpec, ref UIntPtr phUserKey);

    /// <summary>
    /// hExpKey is zero for an unencrypted blob, and a private key blob needs a key made with
    /// CRYPT_EXPORTABLE; query the length with a null buffer first.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptExportKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptExportKey(UIntPtr hKey, UIntPtr hExpKey, UInt32 dwBlobType, UInt32 dwFlags, [In, Out] byte[] pbData, ref UInt32 pdwDataLen);

    /// <summary>
    /// dwParam is one of the KP_ values; KP_KEYLEN, for example, returns a 4-byte count of bits.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptGetKeyParam", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptGetKeyParam(UIntPtr hKey, UInt32 dwParam, [In, Out] byte[] pbData, ref UInt32 pdwDataLen, UInt32 dwFlags);

    /// <summary>
    /// pInfo holds a native CERT_PUBLIC_KEY_INFO in the encoding given by dwCertEncodingType; the
    /// imported key handle goes to CryptDestroyKey.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptImportPublicKeyInfo", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptImportPublicKeyInfo(UIntPtr hCryptProv, UInt32 dwCertEncodingType, byte[] pInfo, ref UIntPtr phKey);

    /// <summary>
    /// Writes a CERT_PUBLIC_KEY_INFO for the container key of dwKeySpec into pInfo, after a
    /// null-buffer call for the size.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptExportPublicKeyInfo", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptExportPublicKeyInfo(UIntPtr hCryptProv, UInt32 dwKeySpec, UInt32 dwCertEncodingType, [In, Out] byte[] pInfo, ref UInt32 pcbInfo);

    /// <summary>
    /// lpszStructType takes one of the UIntPtr type values above; pbEncoded holds cbEncoded bytes
    /// of encoded data, and the decoded structure lands in pvStructInfo after a null-buffer size
    /// query.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptDecodeObject(UInt32 dwCertEncodingType, UIntPtr lpszStructType, byte[] pbEncoded, UInt32 cbEncoded,
                        UInt32 dwFlags, [In, Out] byte[] pvStructInfo, ref UInt32 pcbStructInfo);

    /// <summary>
    /// Adds dwFlags and a decode-parameter pointer, zero when unused, to CryptDecodeObject.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObjectEx", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptDecodeObjectEx(UInt32 dwCertEncodingType, UIntPtr lpszStructType, byte[] pbEncoded, UInt32 cbEncoded,
                        UInt32 dwFlags, UIntPtr pDecodePara, [In, Out] byte[] pvStructInfo, ref UInt32 pcbStructInfo);

    /// <summary>
    /// pvStructInfo holds the native structure to encode; a null pbEncoded asks for the size.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptEncodeObject(UInt32 dwCertEncodingType, UIntPtr lpszStructType, byte[] pvStructInfo,
                        [In, Out] byte[] pbEncoded, ref UInt32 pcbEncoded);

    /// <summary>
    /// Adds dwFlags and an encode-parameter pointer, zero when unused, to CryptEncodeObject.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObjectEx", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptEncodeObjectEx(UInt32 dwCertEncodingType, UIntPtr lpszStructType, byte[] pvStructInfo,
                        UInt32 dwFlags, UIntPtr pEncodePara, [In, Out] byte[] pvEncoded, ref UInt32 pcbEncoded);

    /// <summary>
    /// cchString counts characters, 0 meaning the string is null-terminated, and dwFlags is a
    /// CRYPT_STRING_ format; pdwSkip returns how many header characters were skipped and pdwFlags
    /// the format actually found, which matters with the _ANY formats.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptStringToBinaryW", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptStringToBinaryW(string pszString, UInt32 cchString, UInt32 dwFlags, [In, Out] byte[] pbBinary,
                        ref UInt32 pcbBinary, ref UInt32 pdwSkip, ref UInt32 pdwFlags);

    /// <summary>
    /// In the size query pcchString returns the count including the terminating null, and after the
    /// real call the count without it, so the StringBuilder capacity comes from the first value.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptBinaryToStringW", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptBinaryToStringW(byte[] pbBinary, UInt32 cbBinary, UInt32 dwFlags,
                        [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszString, ref UInt32 pcchString);

    /// <summary>
    /// Imports a PFX whose bytes Data points to; returns a store handle for CertCloseStore, or zero
    /// on failure such as a wrong password.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern UIntPtr PFXImportCertStore(ref DataBlob pPFX, [MarshalAs(UnmanagedType.LPWStr)] String szPassword, uint dwFlags);

    /// <summary>
    /// Pass zero as pPrevCertContext to start and the previous result to continue; the call frees
    /// the context passed in and returns zero with CRYPT_E_NOT_FOUND after the last match. For
    /// CERT_FIND_SUBJECT_STR, pvPara must hold UTF-16 characters ending in a zero character.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern UIntPtr CertFindCertificateInStore(UIntPtr hCertStore, uint dwCertEncodingType, uint dwFlags,
                            uint dwType, byte[] pvPara, UIntPtr pPrevCertContext);

    /// <summary>
    /// Same two-call pattern with pvData null; CRYPT_E_NOT_FOUND is reported when the certificate
    /// lacks the property.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CertGetCertificateContextProperty(UIntPtr pCertContext, uint dwPropId, [Out] byte[] pvData, ref uint pcbData);

    /// <summary>
    /// With dwFlags 0 the call succeeds even while contexts from the store are still held, and
    /// those contexts keep working until freed.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CertCloseStore(UIntPtr hCertStore, uint dwFlags);

    /// <summary>
    /// Frees one reference; a context returned by CertFindCertificateInStore and not passed back to
    /// it needs this call.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CertFreeCertificateContext(UIntPtr pCertContext);

    /// <summary>
    /// Adds a reference and returns the same context; each duplicate is freed separately with
    /// CertFreeCertificateContext.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern UIntPtr CertDuplicateCertificateContext(UIntPtr pCertContext);

    /// <summary>
    /// Adds a reference to the store, and each handle returned needs its own CertCloseStore.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateStore", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern UIntPtr CertDuplicateStore(UIntPtr hCertStore);

    /// <summary>
    /// Copies the given number of bytes from unmanaged memory into a new array.
    /// </summary>
    public static byte[] ReadBytes(IntPtr source, uint length) {
        // The cast is unchecked: a length above int.MaxValue wraps negative, and the array
        // creation throws OverflowException.
        byte[] buffer = new byte[(int)length];
        // source must stay readable for all length bytes.
        Marshal.Copy(source, buffer, 0, buffer.Length);
        return buffer;
    }

    /// <summary>
    /// Copies the array into newly allocated unmanaged memory; the caller frees it.
    /// </summary>
    public static IntPtr CopyToUnmanaged(byte[] data) {
        // Release the block with Marshal.FreeHGlobal; a null array throws at data.Length before
        // anything is allocated.
        IntPtr ptr = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, ptr, data.Length);
        return ptr;
    }

    /// <summary>
    /// Returns the marshalled bytes of a structure.
    /// </summary>
    public static byte[] StructToBytes(object structure) {
        // SizeOf gives the marshalled size, where each LPWStr field counts as one pointer; a null
        // structure throws ArgumentNullException.
        int size = Marshal.SizeOf(structure);
        byte[] buffer = new byte[size];
        IntPtr ptr = Marshal.AllocHGlobal(size);
        // fDeleteOld is false because the block was just allocated and holds no earlier structure
        // whose sub-allocations could be freed.
        Marshal.StructureToPtr(structure, ptr, false);
        Marshal.Copy(ptr, buffer, 0, size);
        // Only the temporary block is freed; the returned array is a separate copy of its bytes.
        Marshal.FreeHGlobal(ptr);
        return buffer;
    }

    /// <summary>
    /// Builds a structure from its marshalled bytes.
    /// </summary>
    public static T BytesToStruct<T>(byte[] data) {
        // default(T) is boxed only to measure the size, so T must be a value type: for a class it
        // is null and Marshal.SizeOf throws.
        T result = default(T);
        int size = Marshal.SizeOf((object)result);
        IntPtr ptr = Marshal.AllocHGlobal(size);
        // Reads the first size bytes; a shorter array throws ArgumentOutOfRangeException, and
        // extra bytes are ignored.
        Marshal.Copy(data, 0, ptr, size);
        // The boxed default gives T's runtime type for PtrToStructure.
        result = (T)Marshal.PtrToStructure(ptr, result.GetType());
        Marshal.FreeHGlobal(ptr);
        return result;
    }
}
