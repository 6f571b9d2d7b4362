/*
 * Converts RSA keys between CryptoAPI handles and Base64 text. On import, text passes through
 * Base64ToBytes and then DecodeObject, which turns the ASN.1 bytes into a key blob or a public key
 * info structure, and the result is imported into a provider. Export runs the other way: handle to
 * blob, then EncodeObject, then BytesToBase64. Every native call here uses two calls: the first,
 * with a null buffer, learns the size, the second fills a buffer of that size, and a failed call
 * becomes a Win32Exception. ExportKeyPairFromPfx and GenerateKeyPair return {public text, private
 * text} and release the handles they took in finally blocks.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal class CryptoKeyHelper
{
    /// <summary>
    /// Turns bytes into text in the caller's format; the first call, with sb null, only writes the
    /// needed size into length, and the second writes into a builder given that capacity.
    /// </summary>
    private static string BytesToBase64(
        byte[] buffer,
        uint format)
    {
        StringBuilder sb = null;
        uint length = 0;

        if (CryptApi.CryptBinaryToStringW(
            buffer,
            (uint)buffer.Length,
            format,
            sb,
            ref length) == false)
        {
            throw new Win32Exception();
        }

        sb = new StringBuilder((int)length);

        if (CryptApi.CryptBinaryToStringW(
            buffer,
            (uint)buffer.Length,
            format,
            sb,
            ref length) == false)
        {
            throw new Win32Exception();
        }

        return sb.ToString();
    }

    /// <summary>
    /// The inverse of BytesToBase64: the first call with a null buffer sets n to the decoded byte
    /// count, and the second decodes into an array of exactly n bytes; value.Length counts UTF-16
    /// characters, as the wide-character call expects.
    /// </summary>
    private static byte[] Base64ToBytes(
       string value,
       uint format)
    {
        byte[] buffer = null;
        uint n = 0;
        uint dwSkip = 0;
        uint dwFlags = 0;

        if (CryptApi.CryptStringToBinaryW(
                value,
                (uint)value.Length,
                format,
                buffer,
                ref n,
                ref dwSkip,
                ref dwFlags) == false)
        {
            throw new Win32Exception();
        }

        buffer = new byte[n];

        if (CryptApi.CryptStringToBinaryW(
                    value,
                    (uint)value.Length,
                    format,
                    buffer,
                    ref n,
                    ref dwSkip,
                    ref dwFlags) == false)
        {
            throw new Win32Exception();
        }

        return buffer;
    }

    /// <summary>
    /// ASN.1-encodes a structure passed as raw bytes under structType, with X.509 and PKCS #7
    /// encoding, no flags and no encode parameters; the first call only reports the size in cb.
    /// </summary>
    private static byte[] EncodeObject(byte[] data, UIntPtr structType)
    {
        byte[] buffer = null;
        uint cb = 0;

        if (CryptApi.CryptEncodeObjectEx(
                    CryptApi.X509_ASN_ENCODING | CryptApi.PKCS_7_ASN_ENCODING,
                    structType,
                    data,
                    0,
                    UIntPtr.Zero,
                    buffer,
                    ref cb) == false)
        {
            throw new Win32Exception();
        }

        buffer = new byte[cb];

        if (CryptApi.CryptEncodeObjectEx(
                CryptApi.X509_ASN_ENCODING | CryptApi.PKCS_7_ASN_ENCODING,
                structType,
                data,
                0,
                UIntPtr.Zero,
                buffer,
                ref cb) == false)
        {
            throw new Win32Exception();
        }
        return buffer;
    }

    /// <summary>
    /// Decodes ASN.1 bytes into the structure named by structType: a key blob that CryptImportKey
    /// accepts for PKCS_RSA_PRIVATE_KEY, or a public key info structure for X509_PUBLIC_KEY_INFO.
    /// It uses the same encoding flags as EncodeObject, so text from the export methods decodes
    /// back here.
    /// </summary>
    private static byte[] DecodeObject(byte[] binblob, UIntPtr structType)
    {
        byte[] buffer = null;
        uint cb = 0;

        if (CryptApi.CryptDecodeObjectEx(
                    CryptApi.X509_ASN_ENCODING | CryptApi.PKCS_7_ASN_ENCODING,
                    structType,
                    binblob,
                    (uint)binblob.Length,
                    0,
                    UIntPtr.Zero,
                    buffer,
                    ref cb) == false)
        {
            throw new Win32Exception();
        }

        buffer = new byte[cb];

        if (CryptApi.CryptDecodeObjectEx(
                CryptApi.X509_ASN_ENCODING | CryptApi.PKCS_7_ASN_ENCODING,
                structType,
                binblob,
                (uint)binblob.Length,
                0,
                UIntPtr.Zero,
                buffer,
                ref cb) == false)
        {
            throw new Win32Exception();
        }
        return buffer;
    }

    /// <summary>
    /// Decodes Base64 text as an RSA private key and imports it into the given context; the caller
    /// owns the returned key handle and must destroy it.
    /// </summary>
    public static UIntPtr ImportPrivateKey(
        UIntPtr hCrtProvider,
        string value)
    {
        // CRYPT_STRING_BASE64_ANY accepts Base64 with or without a header line.
        byte[] keyBlob = DecodeObject(
            Base64ToBytes(value, CryptApi.CRYPT_STRING_BASE64_ANY),
            CryptApi.PKCS_RSA_PRIVATE_KEY);

        UIntPtr RsaKey = UIntPtr.Zero;

        // CRYPT_EXPORTABLE lets the imported key be exported again, as ExportPrivateKeyText
        // requires.
        if (CryptApi.CryptImportKey(
                hCrtProvider,
                keyBlob,
                (uint)keyBlob.Length,
                UIntPtr.Zero,
                CryptApi.CRYPT_EXPORTABLE,
                ref RsaKey) == false)
        {
            throw new Win32Exception();
        }
        return RsaKey;
    }

    /// <summary>
    /// Unlike ImportPrivateKey, this decodes the text as a public key info structure and imports it
    /// with CryptImportPublicKeyInfo.
    /// </summary>
    public static UIntPtr ImportPublicKey(
        UIntPtr hCrtProvider,
        string value)
    {
        byte[] keyInfo = DecodeObject(
            Base64ToBytes(value, CryptApi.CRYPT_STRING_BASE64_ANY),
            CryptApi.X509_PUBLIC_KEY_INFO);

        UIntPtr RsaKey = UIntPtr.Zero;

        // The encoding flags must match the ones DecodeObject used to build keyInfo.
        if (CryptApi.CryptImportPublicKeyInfo(
                hCrtProvider,
                CryptApi.X509_ASN_ENCODING | CryptApi.PKCS_7_ASN_ENCODING,
                keyInfo,
                ref RsaKey) == false)
        {
            throw new Win32Exception();
        }
        return RsaKey;
    }

    /// <summary>
    /// Tells whether the certificate carries key provider info, that is, a linked private key
    /// container. The null buffer asks only for the size, so the success of the call alone answers
    /// the question; a zero context gives false.
    /// </summary>
    private static bool HasKeyProviderInfo(UIntPtr pCertContext)
    {
        if (pCertContext == UIntPtr.Zero)
        {
            return false;
        }

        byte[] data = null;
        uint n = 0;

        return CryptApi.CertGetCertificateContextProperty(
            pCertContext,
            CryptApi.CERT_KEY_PROV_INFO_PROP_ID,
            data,
            ref n);
    }

    /// <summary>
    /// Deletes the key container named in the certificate's key provider info. It reads that
    /// property (size first, then data), maps it to KeyProviderInfo and acquires that container
    /// with CRYPT_DELETEKEYSET. A zero context does nothing; a certificate without the property
    /// throws.
    /// </summary>
    private static void DeleteKeyContainer(UIntPtr pCertContext, uint flags)
    {
        if (pCertContext == UIntPtr.Zero)
        {
            return;
        }

        byte[] data = null;
        uint n = 0;

        if (!CryptApi.CertGetCertificateContextProperty(
                pCertContext,
                CryptApi.CERT_KEY_PROV_INFO_PROP_ID,
                data,
                ref n))
        {
            throw new Win32Exception();
        }

        data = new byte[n];

        if (!CryptApi.CertGetCertificateContextProperty(
                pCertContext,
                CryptApi.CERT_KEY_PROV_INFO_PROP_ID,
                data,
                ref n))
        {
            throw new Win32Exception();
        }

        CryptApi.KeyProviderInfo info = CryptApi.BytesToStruct<CryptApi.KeyProviderInfo>(data);
        // The caller's flags are ORed in, so ExportKeyPairFromPfx deletes with the same flag bits
        // it imported with.
        uint deleteFlags = CryptApi.CRYPT_DELETEKEYSET | flags;
        UIntPtr hProv = UIntPtr.Zero;

        // With CRYPT_DELETEKEYSET the call removes the container instead of opening it, so no
        // handle is left to release.
        CryptApi.CryptAcquireContextW(
            ref hProv,
            info.ContainerName,
            info.ProviderName,
            info.ProviderType,
            deleteFlags);
    }

    /// <summary>
    /// Reads a PFX file, finds the first certificate with a linked private key and returns {public
    /// key text, private key text} for that key. CRYPT_EXPORTABLE is added to importFlags, because
    /// ExportPrivateKeyText must be able to export the key; format goes through to BytesToBase64.
    /// </summary>
    public static string[] ExportKeyPairFromPfx(
        string pfxPath,
        string password,
        uint importFlags = 32u,
        uint format = 1u)
    {
        UIntPtr hStore = UIntPtr.Zero;
        UIntPtr pCertContext = UIntPtr.Zero;
        UIntPtr hProv = UIntPtr.Zero;
        UIntPtr hKey = UIntPtr.Zero;
        CryptApi.DataBlob pfxBlob = default(CryptApi.DataBlob);
        bool callerFree = false;

        try
        {
            pfxBlob = LoadPfxBlob(pfxPath);

            hStore = CryptApi.PFXImportCertStore(ref pfxBlob, password, importFlags | CryptApi.CRYPT_EXPORTABLE);
            if (hStore == UIntPtr.Zero)
            {
                throw new Win32Exception();
            }

            byte[] findPara = null;

            // Each call continues the search after the previous context; the loop stops at the
            // first certificate with key provider info, or when the search returns zero after the
            // last certificate.
            while ((pCertContext = CryptApi.CertFindCertificateInStore(
                        hStore,
                        CryptApi.PKCS_7_ASN_ENCODING | CryptApi.X509_ASN_ENCODING,
                        0,
                        CryptApi.CERT_FIND_ANY,
                        findPara,
                        pCertContext)) != UIntPtr.Zero)
            {
                if (HasKeyProviderInfo(pCertContext))
                {
                    break;
                }
            }

            // Zero here means no certificate had a private key, which is reported as
            // CRYPT_E_NOT_FOUND.
            if (pCertContext == UIntPtr.Zero)
            {
                throw new Win32Exception((int)CryptApi.CRYPT_E_NOT_FOUND);
            }

            uint keySpec = 0;

            // USE_PROV_INFO opens the provider named in the certificate's key provider info;
            // callerFree records whether hProv must be released, and the finally block checks it.
            if (!CryptApi.CryptAcquireCertificatePrivateKey(
                    pCertContext,
                    CryptApi.CRYPT_ACQUIRE_USE_PROV_INFO_FLAG,
                    UIntPtr.Zero,
                    ref hProv,
                    ref keySpec,
                    ref callerFree))
            {
                throw new Win32Exception();
            }

            // keySpec from the previous call selects which key pair in the container is opened.
            if (!CryptApi.CryptGetUserKey(hProv, keySpec, ref hKey))
            {
                throw new Win32Exception();
            }

            string publicKey = ExportPublicKeyText(hProv, keySpec, format);
            string privateKey = ExportPrivateKeyText(hKey, format);

            return new string[] { publicKey, privateKey };
        }
        finally
        {
            // Release order: key, then certificate (deleting its container while the context is
            // still valid), then provider when the caller must free it, then store and the file
            // copy.
            if (hKey != UIntPtr.Zero)
            {
                CryptApi.CryptDestroyKey(hKey);
                hKey = UIntPtr.Zero;
            }
            if (pCertContext != UIntPtr.Zero)
            {
                // The container the import created is deleted with the PFX import flags, so the
                // private key is not left in it after the export.
                DeleteKeyContainer(pCertContext, importFlags);
                CryptApi.CertFreeCertificateContext(pCertContext);
                pCertContext = UIntPtr.Zero;
            }
            if (hProv != UIntPtr.Zero && callerFree)
            {
                CryptApi.CryptReleaseContext(hProv, 0);
            }
            if (hStore != UIntPtr.Zero)
            {
                CryptApi.CertCloseStore(hStore, 0);
                hStore = UIntPtr.Zero;
            }
            // Data stays zero if LoadPfxBlob threw, for example when the file cannot be opened.
            if (pfxBlob.Data != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pfxBlob.Data);
            }
        }
    }

    /// <summary>
    /// Reads the whole file into a managed array and copies it into unmanaged memory, which the
    /// caller frees with Marshal.FreeHGlobal; Size is the file length in bytes.
    /// </summary>
    private static CryptApi.DataBlob LoadPfxBlob(string path)
    {
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            CryptApi.DataBlob blob = default(CryptApi.DataBlob);
            blob.Size = (uint)fs.Length;

            byte[] data = new byte[fs.Length];
            fs.Read(data, 0, data.Length);

            blob.Data = CryptApi.CopyToUnmanaged(data);
            return blob;
        }
    }

    /// <summary>
    /// Generates a new key pair in a verify context, which holds no container, and returns
    /// {public key text, private key text}.
    /// </summary>
    public static string[] GenerateKeyPair(
        uint keyFlags = 0x04000000u,
        uint keySpec = 1u,
        uint format = 1u)
    {
        UIntPtr hContext = UIntPtr.Zero;
        UIntPtr hKey = UIntPtr.Zero;

        try
        {
            bool r = CryptApi.CryptAcquireContextW(
                    ref hContext,
                    null,
                    CryptApi.MS_DEF_PROV,
                    CryptApi.PROV_RSA_FULL,
                    CryptApi.CRYPT_VERIFYCONTEXT);

            // If no verify context can be had, a new key set is created in the machine store under
            // the default container name instead.
            if (r == false)
            {
                if (!CryptApi.CryptAcquireContextW(
                        ref hContext,
                        null,
                        CryptApi.MS_DEF_PROV,
                        CryptApi.PROV_RSA_FULL,
                        CryptApi.CRYPT_MACHINE_KEYSET | CryptApi.CRYPT_NEWKEYSET))
                {
                    throw new Win32Exception();
                }
            }

            // CRYPT_EXPORTABLE is always added so the private key can be exported below; keySpec
            // picks the key pair slot, and the public export must use the same slot.
            if (!CryptApi.CryptGenKey(hContext, keySpec, keyFlags | CryptApi.CRYPT_EXPORTABLE, ref hKey))
            {
                throw new Win32Exception();
            }

            string publicKey = ExportPublicKeyText(hContext, keySpec, format);
            string privateKey = ExportPrivateKeyText(hKey, format);

            return new string[] { publicKey, privateKey };
        }
        finally
        {
            if (hKey != UIntPtr.Zero)
            {
                CryptApi.CryptDestroyKey(hKey);
            }
            if (hContext != UIntPtr.Zero)
            {
                CryptApi.CryptReleaseContext(hContext, 0);
            }
        }
    }

    /// <summary>
    /// Instance wrappers over the static export helpers; they use no instance state.
    /// </summary>
    public string ExportPublicKey(UIntPtr hProv, uint keySpec = 1u, uint format = 1u)
    {
        return ExportPublicKeyText(hProv, keySpec, format);
    }

    public string ExportPrivateKey(UIntPtr hKey, uint format = 1u)
    {
        return ExportPrivateKeyText(hKey, format);
    }

    /// <summary>
    /// Exports the public half of the keySpec key pair as a public key info structure,
    /// ASN.1-encodes it and returns text in format; the first call only sets n.
    /// </summary>
    private static string ExportPublicKeyText(UIntPtr hProv, uint keySpec, uint format)
    {
        byte[] keyInfo = null;
        uint n = 0;

        if (!CryptApi.CryptExportPublicKeyInfo(
                hProv,
                keySpec,
                CryptApi.X509_ASN_ENCODING | CryptApi.PKCS_7_ASN_ENCODING,
                keyInfo,
                ref n))
        {
            throw new Win32Exception();
        }

        keyInfo = new byte[n];

        // The exported structure points into its own buffer, so the buffer stays pinned until it
        // is encoded.
        GCHandle pinned = GCHandle.Alloc(keyInfo, GCHandleType.Pinned);
        try
        {
            if (!CryptApi.CryptExportPublicKeyInfo(
                    hProv,
                    keySpec,
                    CryptApi.X509_ASN_ENCODING | CryptApi.PKCS_7_ASN_ENCODING,
                    keyInfo,
                    ref n))
            {
                throw new Win32Exception();
            }

            // EncodeObject reads the structure and its inner pointers, which is why it runs inside
            // the pinned region.
            return BytesToBase64(EncodeObject(keyInfo, CryptApi.X509_PUBLIC_KEY_INFO), format);
        }
        finally
        {
            pinned.Free();
        }
    }

    /// <summary>
    /// Exports the key as a private key blob with no wrapping key, so the handle must be
    /// exportable. It then ASN.1-encodes the blob as PKCS_RSA_PRIVATE_KEY, the inverse of the
    /// decode in ImportPrivateKey.
    /// </summary>
    private static string ExportPrivateKeyText(UIntPtr hKey, uint format)
    {
        byte[] keyBlob = null;
        uint n = 0;

        if (!CryptApi.CryptExportKey(
                hKey,
                UIntPtr.Zero,
                CryptApi.PRIVATEKEYBLOB,
                0,
                keyBlob,
                ref n))
        {
            throw new Win32Exception();
        }

        keyBlob = new byte[n];

        if (!CryptApi.CryptExportKey(
                hKey,
                UIntPtr.Zero,
                CryptApi.PRIVATEKEYBLOB,
                0,
                keyBlob,
                ref n))
        {
            throw new Win32Exception();
        }

        return BytesToBase64(EncodeObject(keyBlob, CryptApi.PKCS_RSA_PRIVATE_KEY), format);
    }
}
