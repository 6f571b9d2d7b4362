/*
 * Computes a SHA-1 or SHA-256 digest over a byte range for DKIM. ComputeDkimHash picks the
 * algorithm, and each algorithm first tries the .NET hash class. If that throws, it falls back to
 * the Windows CryptoAPI through CryptApiHash. CryptApiHash acquires a provider, creates a hash,
 * feeds it the data, reads the digest and releases both handles in its finally block.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.IO;
using JalvaRia.Net.Dkim;

internal class DkimHashing
{
    /// <summary>
    /// Only sha1 is tested for, so every other enum value, including any later addition, hashes
    /// with SHA-256.
    /// </summary>
    public static byte[] ComputeDkimHash(DkimHashAlgorithm dkimHashAlgorithm, byte[] buffer, int offset, int count)
    {
        if (dkimHashAlgorithm == DkimHashAlgorithm.sha1)
        {
            return SHA1Hash(buffer, offset, count);
        }
        else
        {
            return SHA256Hash(buffer, offset, count);
        }
    }
    static byte[] SHA1Hash(byte[] buffer, int offset, int count)
    {
        // Any exception from creating or running the managed hash sends the same buffer range to
        // the CryptoAPI path, not only a missing algorithm.
        try
        {
            using (var hashAlgorithm = SHA1.Create())
            {
                return hashAlgorithm.ComputeHash(buffer, offset, count);
            }
        }
        catch
        {
            return SHA1Hash_CryptAPI(buffer, offset, count);
        }
    }
    static byte[] SHA256Hash(byte[] buffer, int offset, int count)
    {
        return SHA256Hash_Managed(buffer, offset, count);
    }

    static byte[] SHA256Hash_Managed(byte[] buffer, int offset, int count)
    {
        // Same pattern as SHA1Hash: a failure of SHA256Managed for any reason falls back to the
        // native SHA-256 provider.
        try
        {
            using (var sha256 = new SHA256Managed())
            {
                return sha256.ComputeHash(buffer, offset, count);
            }
        }
        catch
        {
            return SHA256Hash_CryptAPI(buffer, offset, count);
        }
    }

    static byte[] SHA1Hash_CryptAPI(byte[] buffer, int offset, int count)
    {
        return CryptApiHash(CryptApi.CALG_SHA1, buffer, offset, count);
    }

    static byte[] SHA256Hash_CryptAPI(byte[] buffer, int offset, int count)
    {
        return CryptApiHash(CryptApi.CALG_SHA_256, buffer, offset, count);
    }

    static byte[] CryptApiHash(uint algorithmId, byte[] buffer, int offset, int count)
    {
        var pbBuffer = buffer;
        // With offset 0 the caller's array is passed as is, and cbBuffer limits hashing to its
        // first count bytes. For a positive offset the range is copied so the native call sees it
        // at index 0; offset 4 with count 10 copies bytes 4 to 13.
        if (buffer != null && offset > 0 && count >= 0)
        {
            pbBuffer = new byte[count];
            Buffer.BlockCopy(buffer, offset, pbBuffer, 0, count);
        }
        var cbBuffer = (uint)count;
        var phProvider = UIntPtr.Zero;
        var phHash = UIntPtr.Zero;

        try
        {
            string providerName = CryptApi.MS_ENH_RSA_AES_PROV;
            uint providerType = CryptApi.PROV_RSA_AES;
            // If the first provider type cannot be acquired, the base RSA provider is tried.
            // CRYPT_VERIFYCONTEXT opens a provider with no key container, which is enough for
            // hashing.
            if (!CryptApi.CryptAcquireContextW(ref phProvider, null, providerName, providerType, CryptApi.CRYPT_VERIFYCONTEXT))
            {
                providerName = CryptApi.MS_DEF_PROV;
                providerType = CryptApi.PROV_RSA_FULL;
                if (!CryptApi.CryptAcquireContextW(ref phProvider, null, providerName, providerType, CryptApi.CRYPT_VERIFYCONTEXT))
                {
                    // A parameterless Win32Exception takes its code and message from the last
                    // Win32 error set by the failed call.
                    throw new Win32Exception();
                }
            }
            if (!CryptApi.CryptCreateHash(phProvider, algorithmId, UIntPtr.Zero, 0, ref phHash))
            {
                throw new Win32Exception();
            }
            if (!CryptApi.CryptHashData(phHash, pbBuffer, cbBuffer, 0))
            {
                throw new Win32Exception();
            }

            byte[] hash = null;
            uint cbHash = 0;
            uint dwParam = 2; // HP_HASHVAL

            // The first call passes a null buffer and only reports the digest length in cbHash.
            // The second call fills an array of that size: 20 bytes for SHA-1, 32 for SHA-256.
            if (!CryptApi.CryptGetHashParam(phHash, dwParam, hash, ref cbHash, 0))
            {
                throw new Win32Exception();
            }
            hash = new byte[cbHash];
            if (!CryptApi.CryptGetHashParam(phHash, dwParam, hash, ref cbHash, 0))
            {
                throw new Win32Exception();
            }
            return hash;
        }
        finally
        {
            // The hash is destroyed before its provider is released, and this runs whether hashing
            // succeeded or threw.
            if (phHash != UIntPtr.Zero)
            {
                CryptApi.CryptDestroyHash(phHash);
                phHash = UIntPtr.Zero;
            }

            if (phProvider != UIntPtr.Zero)
            {
                CryptApi.CryptReleaseContext(phProvider, 0);
                phProvider = UIntPtr.Zero;
            }
        }
    }
}
