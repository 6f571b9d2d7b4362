using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Holds the CryptoAPI and certificate-store bindings with their numeric constants; the values are
/// passed straight to the native calls, so each must keep its exact number.
/// </summary>
internal class CryptApi {
    /// <summary>
    /// CryptFlag01 and CryptFlag02 carry the same value, 0x00008000, so either can be passed where
    /// that bit is expected.
    /// </summary>
    public static readonly uint CryptFlag01 = 0x00008000;
    public static readonly uint CryptFlag02 = 0x00008000;
    public static readonly uint CryptFlag03 = 0;
    public static readonly uint CryptFlag04 = 524295;
    public static readonly uint CryptFlag05 = 131079;
    public static readonly uint CryptFlag06 = 2;
    /// <summary>
    /// Compared against native return or error codes; 0x80092004 does not fit in an int, which is
    /// one reason these fields are declared uint.
    /// </summary>
    public static readonly uint CryptFlag07 = 0x80092004;
    public static readonly uint CryptFlag08 = 1;
    public static readonly uint CryptFlag09 = 2;
    /// <summary>
    /// From here the flags form a plain count from 1 to 44, so each name maps to one fixed small
    /// integer and none may be renumbered.
    /// </summary>
    public static readonly uint CryptFlag10 = 4;
    public static readonly uint CryptFlag11 = 8;
    public static readonly uint CryptFlag12 = 64;
    public static readonly uint CryptFlag13 = 458752;
    public static readonly uint CryptFlag14 = 65536;
    public static readonly uint CryptFlag15 = 131072;
    public static readonly uint CryptFlag16 = 262144;
    public static readonly uint CryptFlag17 = 32772;
    public static readonly uint CryptFlag18 = 32780;
    public static readonly uint CryptFlag19 = 1;
    public static readonly uint CryptFlag20 = 2;
    public static readonly uint CryptFlag21 = 3;
    public static readonly uint CryptFlag22 = 4;
    public static readonly uint CryptFlag23 = 5;
    public static readonly uint CryptFlag24 = 6;
    public static readonly uint CryptFlag25 = 7;
    public static readonly uint CryptFlag26 = 8;
    public static readonly uint CryptFlag27 = 9;
    public static readonly uint CryptFlag28 = 10;
    public static readonly uint CryptFlag29 = 11;
    public static readonly uint CryptFlag30 = 12;
    public static readonly uint CryptFlag31 = 13;
    public static readonly uint CryptFlag32 = 14;
    public static readonly uint CryptFlag33 = 15;
    public static readonly uint CryptFlag34 = 16;
    public static readonly uint CryptFlag35 = 17;
    public static readonly uint CryptFlag36 = 18;
    public static readonly uint CryptFlag37 = 19;
    public static readonly uint CryptFlag38 = 20;
    public static readonly uint CryptFlag39 = 21;
    public static readonly uint CryptFlag40 = 22;
    public static readonly uint CryptFlag41 = 23;
    public static readonly uint CryptFlag42 = 24;
    public static readonly uint CryptFlag43 = 25;
    public static readonly uint CryptFlag44 = 26;
    public static readonly uint CryptFlag45 = 27;
    public static readonly uint CryptFlag46 = 28;
    public static readonly uint CryptFlag47 = 29;
    public static readonly uint CryptFlag48 = 30;
    public static readonly uint CryptFlag49 = 31;
    public static readonly uint CryptFlag50 = 32;
    public static readonly uint CryptFlag51 = 33;
    public static readonly uint CryptFlag52 = 34;
    public static readonly uint CryptFlag53 = 35;
    /// <summary>
    /// Several small values repeat in later groups (1 and 2 appear again below); each group is a
    /// separate set of codes, so equal numbers in different groups are not interchangeable.
    /// </summary>
    public static readonly uint CryptFlag54 = 36;
    public static readonly uint CryptFlag55 = 37;
    public static readonly uint CryptFlag56 = 38;
    public static readonly uint CryptFlag57 = 39;
    public static readonly uint CryptFlag58 = 40;
    public static readonly uint CryptFlag59 = 41;
    public static readonly uint CryptFlag60 = 42;
    public static readonly uint CryptFlag61 = 43;
    public static readonly uint CryptFlag62 = 44;
    public static readonly uint CryptFlag63 = 1;
    public static readonly uint CryptFlag64 = 2;
    public static readonly uint CryptFlag65 = 1;
    public static readonly uint CryptFlag66 = 2;
    public static readonly uint CryptFlag67 = 65536;
    public static readonly uint CryptFlag68 = 131072;
    public static readonly uint CryptFlag69 = 1;
    public static readonly uint CryptFlag70 = 2;
    public static readonly uint CryptFlag71 = 3;
    public static readonly uint CryptFlag72 = 4;
    public static readonly uint CryptFlag73 = 5;
    public static readonly uint CryptFlag74 = 6;
    public static readonly uint CryptFlag75 = 12;
    public static readonly uint CryptFlag76 = 13;
    public static readonly uint CryptFlag77 = 14;
    public static readonly uint CryptFlag78 = 15;
    public static readonly uint CryptFlag79 = 16;
    public static readonly uint CryptFlag80 = 17;
    public static readonly uint CryptFlag81 = 18;
    public static readonly uint CryptFlag82 = 20;
    public static readonly uint CryptFlag83 = 21;
    public static readonly uint CryptFlag84 = 22;
    public static readonly uint CryptFlag85 = 23;
    public static readonly uint CryptFlag86 = 24;

    /// <summary>
    /// Resolved through StringTable when the class is first used; the text is never spelled out
    /// here, so a change to the table index changes what is passed to the native calls.
    /// </summary>
    public static readonly string EncodedLabel01 = StringTable.bfd(10384);
    public static readonly string EncodedLabel02 = StringTable.bfd(10327);
    public static readonly string EncodedLabel03 = StringTable.bfd(10271);
    public static readonly string EncodedLabel04 = StringTable.bfd(10673);
    public static readonly string EncodedLabel05 = StringTable.bfd(9436);
    public static readonly string EncodedLabel06 = StringTable.bfd(9390);
    public static readonly string EncodedLabel07 = StringTable.bfd(9348);
    public static readonly string EncodedLabel08 = StringTable.bfd(9265);
    public static readonly string EncodedLabel09 = StringTable.bfd(9717);
    public static readonly string EncodedLabel10 = StringTable.bfd(9670);
    public static readonly string EncodedLabel11 = StringTable.bfd(9628);

    /// <summary>
    /// 0xF0000000 selects the top four bits of a 32-bit value; for example 0x80000001 masked with
    /// it gives 0x80000000.
    /// </summary>
    public static readonly uint CryptMaskHigh = 0xF0000000;
    public static readonly uint CryptMask08 = 0x00000008;
    public static readonly uint CryptMask16 = 0x00000010;
    public static readonly uint CryptMask32 = 0x00000020;
    public static readonly uint CryptMask64 = 0x00000040;
    public static readonly uint CryptMask32768 = 0x00008000;

    /// <summary>
    /// Handle-typed constants are UIntPtr so they can be passed wherever a native call takes a
    /// pointer-sized value, and they widen to 64 bits in a 64-bit process.
    /// </summary>
    public static readonly UIntPtr CryptHandle0 = new UIntPtr(0);
    public static readonly UIntPtr CryptHandle1 = new UIntPtr(1);
    public static readonly UIntPtr CryptHandle2 = new UIntPtr(2);
    public static readonly UIntPtr CryptHandle3 = new UIntPtr(3);
    public static readonly UIntPtr CryptHandle4 = new UIntPtr(4);
    public static readonly UIntPtr CryptHandle5 = new UIntPtr(5);
    public static readonly UIntPtr CryptHandle6 = new UIntPtr(6);
    public static readonly UIntPtr CryptHandle7 = new UIntPtr(7);
    public static readonly UIntPtr CryptHandle8 = new UIntPtr(8);
    public static readonly UIntPtr CryptHandle9 = new UIntPtr(9);
    public static readonly UIntPtr CryptHandle10 = new UIntPtr(10);
    public static readonly UIntPtr CryptHandle11 = new UIntPtr(11);
    public static readonly UIntPtr CryptHandle12 = new UIntPtr(12);
    public static readonly UIntPtr CryptHandle13 = new UIntPtr(13);
    public static readonly UIntPtr CryptHandle14 = new UIntPtr(14);
    public static readonly UIntPtr CryptHandle15 = new UIntPtr(15);
    public static readonly UIntPtr CryptHandle16 = new UIntPtr(16);
    public static readonly UIntPtr CryptHandle17 = new UIntPtr(17);
    public static readonly UIntPtr CryptHandle18 = new UIntPtr(18);
    public static readonly UIntPtr CryptHandle19 = new UIntPtr(19);
    public static readonly UIntPtr CryptHandle20 = new UIntPtr(20);
    public static readonly UIntPtr CryptHandle21 = new UIntPtr(21);
    public static readonly UIntPtr CryptHandle22 = new UIntPtr(22);
    public static readonly UIntPtr CryptHandle23 = new UIntPtr(23);
    public static readonly UIntPtr CryptHandle24 = new UIntPtr(24);
    /// <summary>
    /// The alias fields copy an existing constant, so each alias always holds the same value as the
    /// field it names.
    /// </summary>
    public static readonly UIntPtr CryptHandle6Alias = CryptHandle6;
    public static readonly UIntPtr CryptHandle24Alias = CryptHandle24;
    public static readonly UIntPtr CryptHandle25 = new UIntPtr(25);
    public static readonly UIntPtr CryptHandle26 = new UIntPtr(26);
    public static readonly UIntPtr CryptHandle27 = new UIntPtr(27);
    public static readonly UIntPtr CryptHandle28 = new UIntPtr(28);
    public static readonly UIntPtr CryptHandle29 = new UIntPtr(29);
    public static readonly UIntPtr CryptHandle30 = new UIntPtr(30);
    public static readonly UIntPtr CryptHandle31 = new UIntPtr(31);
    public static readonly UIntPtr CryptHandle32 = new UIntPtr(32);
    public static readonly UIntPtr CryptHandle32Alias = CryptHandle32;
    public static readonly UIntPtr CryptHandle29Alias = CryptHandle29;
    public static readonly UIntPtr CryptHandle33 = new UIntPtr(33);
    public static readonly UIntPtr CryptHandle34 = new UIntPtr(34);
    public static readonly UIntPtr CryptHandle35 = new UIntPtr(35);
    public static readonly UIntPtr CryptHandle36 = new UIntPtr(36);
    public static readonly UIntPtr CryptHandle37 = new UIntPtr(37);
    public static readonly UIntPtr CryptHandle38 = new UIntPtr(38);
    public static readonly UIntPtr CryptHandle38Alias = CryptHandle38;
    public static readonly UIntPtr CryptHandle39 = new UIntPtr(39);
    public static readonly UIntPtr CryptHandle40 = new UIntPtr(40);
    public static readonly UIntPtr CryptHandle41 = new UIntPtr(41);
    public static readonly UIntPtr CryptHandle42 = new UIntPtr(42);
    /// <summary>
    /// Built as a new UIntPtr rather than copied from CryptHandle42, but it carries the same value,
    /// 42.
    /// </summary>
    public static readonly UIntPtr CryptHandle42Alias = new UIntPtr(42);
    public static readonly UIntPtr CryptHandle43 = new UIntPtr(43);
    public static readonly UIntPtr CryptHandle44 = new UIntPtr(44);
    public static readonly UIntPtr CryptHandle45 = new UIntPtr(45);
    public static readonly UIntPtr CryptHandle46 = new UIntPtr(46);
    public static readonly UIntPtr CryptHandle38Alias2 = CryptHandle38;
    public static readonly UIntPtr CryptHandle47 = new UIntPtr(47);
    public static readonly UIntPtr CryptHandle48 = new UIntPtr(48);
    public static readonly UIntPtr CryptHandle49 = new UIntPtr(49);
    /// <summary>
    /// Built as a new UIntPtr with the same value as CryptHandle47.
    /// </summary>
    public static readonly UIntPtr CryptHandle47Alias = new UIntPtr(47);
    public static readonly UIntPtr CryptHandle50 = new UIntPtr(50);
    public static readonly UIntPtr CryptHandle51 = new UIntPtr(51);
    public static readonly UIntPtr CryptHandle52 = new UIntPtr(52);
    public static readonly UIntPtr CryptHandle53 = new UIntPtr(53);
    public static readonly UIntPtr CryptHandle54 = new UIntPtr(54);
    public static readonly UIntPtr CryptHandle55 = new UIntPtr(55);
    public static readonly UIntPtr CryptHandle56 = new UIntPtr(56);
    public static readonly UIntPtr CryptHandle57 = new UIntPtr(57);
    public static readonly UIntPtr CryptHandle58 = new UIntPtr(58);
    public static readonly UIntPtr CryptHandle59 = new UIntPtr(59);
    public static readonly UIntPtr CryptHandle60 = new UIntPtr(60);
    public static readonly UIntPtr CryptHandle61 = new UIntPtr(61);
    public static readonly UIntPtr CryptHandle62 = new UIntPtr(62);
    public static readonly UIntPtr CryptHandle63 = new UIntPtr(63);
    public static readonly UIntPtr CryptHandle64 = new UIntPtr(64);
    public static readonly UIntPtr CryptHandle65 = new UIntPtr(65);
    public static readonly UIntPtr CryptHandle66 = new UIntPtr(66);
    public static readonly UIntPtr CryptHandle67 = new UIntPtr(67);
    public static readonly UIntPtr CryptHandle68 = new UIntPtr(68);
    public static readonly UIntPtr CryptHandle69 = new UIntPtr(69);
    public static readonly UIntPtr CryptHandle70 = new UIntPtr(70);
    public static readonly UIntPtr CryptHandle71 = new UIntPtr(71);
    public static readonly UIntPtr CryptHandle72 = new UIntPtr(72);
    public static readonly UIntPtr CryptHandle73 = new UIntPtr(73);
    public static readonly UIntPtr CryptHandle74 = new UIntPtr(74);
    public static readonly UIntPtr CryptHandle75 = new UIntPtr(75);
    public static readonly UIntPtr CryptHandle76 = new UIntPtr(76);
    public static readonly UIntPtr CryptHandle77 = new UIntPtr(77);
    /// <summary>
    /// These two values sit apart from the 0 to 77 run above.
    /// </summary>
    public static readonly UIntPtr CryptHandle500 = new UIntPtr(500);
    public static readonly UIntPtr CryptHandle501 = new UIntPtr(501);

    /// <summary>
    /// CryptOption01 to CryptOption19 are single-bit values that may be OR-ed together;
    /// CryptOption07 and CryptOption08 repeat the bits of CryptOption05 and CryptOption06.
    /// </summary>
    public static readonly uint CryptOption01 = 0x00000001;
    public static readonly uint CryptOption02 = 0x00000002;
    public static readonly uint CryptOption03 = 0x00000004;
    public static readonly uint CryptOption04 = 0x00000008;
    public static readonly uint CryptOption05 = 0x00000010;
    public static readonly uint CryptOption06 = 0x00000040;
    public static readonly uint CryptOption07 = 0x00000010;
    public static readonly uint CryptOption08 = 0x00000040;
    public static readonly uint CryptOption09 = 128;
    public static readonly uint CryptOption10 = 256;
    public static readonly uint CryptOption11 = 512;
    public static readonly uint CryptOption12 = 1024;
    public static readonly uint CryptOption13 = 2048;
    public static readonly uint CryptOption14 = 4096;
    public static readonly uint CryptOption15 = 8192;
    public static readonly uint CryptOption16 = 16384;
    public static readonly uint CryptOption17 = 32768;
    public static readonly uint CryptOption18 = 0x04000000;
    public static readonly uint CryptOption19 = 0x08000000;
    public static readonly uint CryptOption20 = 1;
    public static readonly uint CryptOption21 = 6;
    public static readonly uint CryptOption22 = 7;
    public static readonly uint CryptOption23 = 8;
    public static readonly uint CryptOption24 = 9;
    public static readonly uint CryptOption25 = 10;
    public static readonly uint CryptOption26 = 11;
    public static readonly uint CryptOption27 = 12;
    public static readonly uint CryptOption28 = 1;
    public static readonly uint CryptOption29 = 2;
    public static readonly uint CryptOption30 = 0;
    public static readonly uint CryptOption31 = 1;
    public static readonly uint CryptOption32 = 2;
    public static readonly uint CryptOption33 = 3;
    public static readonly uint CryptOption34 = 4;
    public static readonly uint CryptOption35 = 5;
    public static readonly uint CryptOption36 = 6;
    public static readonly uint CryptOption37 = 7;
    public static readonly uint CryptOption38 = 8;
    /// <summary>
    /// The top four single bits, CryptOption43 to CryptOption46, are all covered by CryptMaskHigh.
    /// </summary>
    public static readonly uint CryptOption39 = 9;
    public static readonly uint CryptOption40 = 10;
    public static readonly uint CryptOption41 = 11;
    public static readonly uint CryptOption42 = 12;
    public static readonly uint CryptOption43 = 0x10000000;
    public static readonly uint CryptOption44 = 0x20000000;
    public static readonly uint CryptOption45 = 0x40000000;
    public static readonly uint CryptOption46 = 0x80000000;

    /// <summary>
    /// Length-and-pointer pair passed by reference to PFXImportCertStore. Data must point to memory
    /// that stays valid for the length of the call, for example memory returned by CopyToUnmanaged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DataBlob {
        public uint Size;

        public IntPtr Data;
    }

    /// <summary>
    /// Field order and types must match the native layout exactly; the two strings are marshalled
    /// as UTF-16 pointers whatever CharSet says.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct KeyProviderInfo { // CRYPT_KEY_PROV_INFO
        [MarshalAs(UnmanagedType.LPWStr)] public String ContainerName;
        [MarshalAs(UnmanagedType.LPWStr)] public String ProviderName;
        public UInt32 ProviderType;
        public UInt32 KeyFlags;
        public UInt32 ParamCount;
        public IntPtr ParamList;
        public UInt32 KeySpec;
    }

    /// <summary>
    /// Returns false on failure; SetLastError lets the caller read the reason through
    /// Marshal.GetLastWin32Error right after the call.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireContextW(ref UIntPtr phProv, string pszContainer,
        string pszProvider, UInt32 dwProvType, UInt32 dwFlags);

    [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptReleaseContext(UIntPtr hProv, UInt32 dwFlags);

    /// <summary>
    /// When pfCallerFreeProv comes back true, the caller owns the provider handle and must release
    /// it.
    /// </summary>
    [DllImport("Crypt32.dll", EntryPoint = "CryptAcquireCertificatePrivateKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptAcquireCertificatePrivateKey(UIntPtr pCert, UInt32 dwFlags, UIntPtr pvReserved,
                        ref UIntPtr phCryptProv, ref UInt32 pdwKeySpec, ref Boolean pfCallerFreeProv);

    [DllImport("advapi32.dll", EntryPoint = "CryptCreateHash", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptCreateHash(UIntPtr hProv, UInt32 Algid, UIntPtr hKey, UInt32 dwFlags, ref UIntPtr phHash);

    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyHash", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptDestroyHash(UIntPtr hHash);

    /// <summary>
    /// Usually called twice: first with a null buffer so pdwSigLen receives the size needed, then
    /// with a buffer of that size.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CryptSignHashW", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptSignHashW(UIntPtr hHash, UInt32 dwKeySpec,
                        String sDescription, UInt32 dwFlags, [In, Out] byte[] pbSignature, ref UInt32 pdwSigLen);

    [DllImport("advapi32.dll", EntryPoint = "CryptVerifySignatureW", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptVerifySignatureW(UIntPtr hHash, byte[] pbSignature, UInt32 dwSigLen, UIntPtr hPubKey,
                        String sDescription, UInt32 dwFlags);

    [DllImport("advapi32.dll", EntryPoint = "CryptHashData", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptHashData(UIntPtr hHash, byte[] pbData, UInt32 dwDataLen, UInt32 dwFlags);

    [DllImport("advapi32.dll", EntryPoint = "CryptGetHashParam", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptGetHashParam(UIntPtr hHash, UInt32 dwParam, [In, Out] byte[] pbData, ref UInt32 pdwDataLen, UInt32 dwFlags);

    [DllImport("advapi32.dll", EntryPoint = "CryptGenKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptGenKey(UIntPtr hProv, UInt32 Algid, UInt32 dwFlags, ref UIntPtr phKey);

    [DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptDestroyKey(UIntPtr hKey);

    [DllImport("advapi32.dll", EntryPoint = "CryptDuplicateKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptDuplicateKey(UIntPtr hKey, UIntPtr pdwReserved, UInt32 dwFlags, ref UIntPtr phKey);

    [DllImport("advapi32.dll", EntryPoint = "CryptImportKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptImportKey(UIntPtr hProv, byte[] pbData, UInt32 dwDataLen, UIntPtr hPubKey, UInt32 dwFlags, ref UIntPtr phKey);

    [DllImport("advapi32.dll", EntryPoint = "CryptGetUserKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptGetUserKey(UIntPtr hProv, UInt32 dwKeySpec, ref UIntPtr phUserKey);

    [DllImport("advapi32.dll", EntryPoint = "CryptExportKey", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptExportKey(UIntPtr hKey, UIntPtr hExpKey, UInt32 dwBlobType, UInt32 dwFlags, [In, Out] byte[] pbData, ref UInt32 pdwDataLen);

    [DllImport("advapi32.dll", EntryPoint = "CryptGetKeyParam", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptGetKeyParam(UIntPtr hKey, UInt32 dwParam, [In, Out] byte[] pbData, ref UInt32 pdwDataLen, UInt32 dwFlags);

    [DllImport("crypt32.dll", EntryPoint = "CryptImportPublicKeyInfo", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptImportPublicKeyInfo(UIntPtr hCryptProv, UInt32 dwCertEncodingType, byte[] pInfo, ref UIntPtr phKey);

    [DllImport("crypt32.dll", EntryPoint = "CryptExportPublicKeyInfo", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptExportPublicKeyInfo(UIntPtr hCryptProv, UInt32 dwKeySpec, UInt32 dwCertEncodingType, [In, Out] byte[] pInfo, ref UInt32 pcbInfo);

    /// <summary>
    /// Like the other size-returning calls, a first call with a null buffer reports the size needed
    /// in pcbStructInfo.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptDecodeObject(UInt32 dwCertEncodingType, UIntPtr lpszStructType, byte[] pbEncoded, UInt32 cbEncoded,
                        UInt32 dwFlags, [In, Out] byte[] pvStructInfo, ref UInt32 pcbStructInfo);

    [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObjectEx", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptDecodeObjectEx(UInt32 dwCertEncodingType, UIntPtr lpszStructType, byte[] pbEncoded, UInt32 cbEncoded,
                        UInt32 dwFlags, UIntPtr pDecodePara, [In, Out] byte[] pvStructInfo, ref UInt32 pcbStructInfo);

    [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptEncodeObject(UInt32 dwCertEncodingType, UIntPtr lpszStructType, byte[] pvStructInfo,
                        [In, Out] byte[] pbEncoded, ref UInt32 pcbEncoded);

    [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObjectEx", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptEncodeObjectEx(UInt32 dwCertEncodingType, UIntPtr lpszStructType, byte[] pvStructInfo,
                        UInt32 dwFlags, UIntPtr pEncodePara, [In, Out] byte[] pvEncoded, ref UInt32 pcbEncoded);

    [DllImport("crypt32.dll", EntryPoint = "CryptStringToBinaryW", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptStringToBinaryW(string pszString, UInt32 cchString, UInt32 dwFlags, [In, Out] byte[] pbBinary,
                        ref UInt32 pcbBinary, ref UInt32 pdwSkip, ref UInt32 pdwFlags);

    /// <summary>
    /// pcchString counts characters, not bytes, so the StringBuilder must have at least that
    /// capacity.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptBinaryToStringW", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CryptBinaryToStringW(byte[] pbBinary, UInt32 cbBinary, UInt32 dwFlags,
                        [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszString, ref UInt32 pcchString);

    /// <summary>
    /// Returns a store handle, or zero on failure; a nonzero handle is later closed with
    /// CertCloseStore.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "PFXImportCertStore", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern UIntPtr PFXImportCertStore(ref DataBlob pPFX, [MarshalAs(UnmanagedType.LPWStr)] String szPassword, uint dwFlags);

    /// <summary>
    /// Pass the previous context to continue a search; the returned context must be freed with
    /// CertFreeCertificateContext when the caller is done with it.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertFindCertificateInStore", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern UIntPtr CertFindCertificateInStore(UIntPtr hCertStore, uint dwCertEncodingType, uint dwFlags,
                            uint dwType, byte[] pvPara, UIntPtr pPrevCertContext);

    [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CertGetCertificateContextProperty(UIntPtr pCertContext, uint dwPropId, [Out] byte[] pvData, ref uint pcbData);

    [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CertCloseStore(UIntPtr hCertStore, uint dwFlags);

    [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern bool CertFreeCertificateContext(UIntPtr pCertContext);

    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateCertificateContext", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern UIntPtr CertDuplicateCertificateContext(UIntPtr pCertContext);

    [DllImport("crypt32.dll", EntryPoint = "CertDuplicateStore", SetLastError = true,
         CharSet = CharSet.Auto)]
    public static extern UIntPtr CertDuplicateStore(UIntPtr hCertStore);

    /// <summary>
    /// Copies the given number of bytes from unmanaged memory into a new array.
    /// </summary>
    public static byte[] ReadBytes(IntPtr source, uint length) {
        // The cast keeps the count in int range; a length above int.MaxValue becomes negative, and
        // creating the array then throws.
        byte[] buffer = new byte[(int)length];
        Marshal.Copy(source, buffer, 0, buffer.Length);
        return buffer;
    }

    /// <summary>
    /// Copies the array into newly allocated unmanaged memory; the caller frees it.
    /// </summary>
    public static IntPtr CopyToUnmanaged(byte[] data) {
        // Memory from AllocHGlobal must be released with Marshal.FreeHGlobal; an empty array still
        // returns a pointer.
        IntPtr ptr = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, ptr, data.Length);
        return ptr;
    }

    /// <summary>
    /// Returns the marshalled bytes of a structure.
    /// </summary>
    public static byte[] StructToBytes(object structure) {
        int size = Marshal.SizeOf(structure);
        byte[] buffer = new byte[size];
        IntPtr ptr = Marshal.AllocHGlobal(size);
        // false means no old structure at ptr is freed first; the memory is fresh, so there is
        // nothing to free.
        Marshal.StructureToPtr(structure, ptr, false);
        Marshal.Copy(ptr, buffer, 0, size);
        // Not reached if an earlier call throws, so the buffer is not freed on that path.
        Marshal.FreeHGlobal(ptr);
        return buffer;
    }

    /// <summary>
    /// Builds a structure from its marshalled bytes.
    /// </summary>
    public static T BytesToStruct<T>(byte[] data) {
        T result = default(T);
        // Boxing default(T) lets SizeOf measure a value type; a reference-type T gives null here
        // and SizeOf throws.
        int size = Marshal.SizeOf((object)result);
        IntPtr ptr = Marshal.AllocHGlobal(size);
        // data must hold at least size bytes, otherwise Copy throws before anything is built.
        Marshal.Copy(data, 0, ptr, size);
        result = (T)Marshal.PtrToStructure(ptr, result.GetType());
        Marshal.FreeHGlobal(ptr);
        return result;
    }
}
