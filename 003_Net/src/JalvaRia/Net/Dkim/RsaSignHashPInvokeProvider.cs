/*
 * Signs or verifies data with an RSA key through native CryptoAPI calls, holding a provider, a
 * hash and a key handle as shared state. The calls go in order: Init acquires a provider and
 * imports the key, BlockUpdate may run any number of times, and then GenerateSignature or
 * VerifySignature finishes. Both finishing calls release all three handles, so each signature
 * needs a fresh Init. Set Algorithm before the first BlockUpdate, because the hash is created on
 * first use with the algorithm current at that moment.
 */
using System;
using System.ComponentModel;

namespace JalvaRia.Net.Dkim
{
    public class RsaSignHashPInvokeProvider 
        : IRsaSignHashProvider, 
        IDisposable
    {
        private UIntPtr hProv = UIntPtr.Zero;
        private UIntPtr hHash = UIntPtr.Zero;
        private UIntPtr hKey = UIntPtr.Zero;
        private DkimHashAlgorithm dkimHashAlgorithm = DkimHashAlgorithm.sha1;

        #region IDisposable Members

        private bool disposerCalled = false;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the handles only when called from Dispose; the flag makes a second call do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposerCalled)
            {
                return;
            }

            if (disposing)
            {
                this.ClearInternal();
            }

            this.disposerCalled = true;
        }

        #endregion

        #region IRsaSignHashProvider Members

        public void Clear()
        {
            this.ClearInternal();
        }

        /// <summary>
        /// Destroys the key and the hash before releasing the provider they belong to, and zeroes
        /// each handle, so a repeated call does nothing.
        /// </summary>
        private void ClearInternal()
        {
            if (hKey != UIntPtr.Zero)
            {
                CryptApi.CryptDestroyKey(hKey);
                this.hKey = UIntPtr.Zero;
            }
            if (this.hHash != UIntPtr.Zero)
            {
                CryptApi.CryptDestroyHash(hHash);
                this.hHash = UIntPtr.Zero;
            }
            if (hProv != UIntPtr.Zero)
            { 
                CryptApi.CryptReleaseContext(hProv, 0);
                hProv = UIntPtr.Zero;
            }            
        }
        
        private UIntPtr HashHandle
        {
            get
            {
                // Created lazily from the provider Init acquired; any Algorithm other than sha1
                // selects SHA-256.
                if (hHash == UIntPtr.Zero)
                {
                    if (!CryptApi.CryptCreateHash(
                        hProv,
                        (this.Algorithm == DkimHashAlgorithm.sha1) ?
                            CryptApi.CALG_SHA1 :
                            CryptApi.CALG_SHA_256,
                        UIntPtr.Zero,
                        0,
                        ref hHash))
                    {
                        throw new Win32Exception();
                    }
                }
                return hHash;
            }
        }
        
        public DkimHashAlgorithm Algorithm
        {
            get
            {
                return this.dkimHashAlgorithm;
            }
            set
            {
                this.dkimHashAlgorithm = value;
            }
        }

        /// <summary>
        /// Null input or a zero count is ignored. With offset 0 the array is passed as is and only
        /// its first count bytes are hashed. With an offset above 0 those bytes are copied out
        /// first: offset 5 and count 10 hash input[5..14].
        /// </summary>
        public void BlockUpdate(byte[] input, int offset, int count)
        {
            if (input == null)
            {
                return;
            }

            if (count == 0)
            {
                return;
            }

            byte[] inputData = input;
            if (offset > 0)
            {
                inputData = new byte[count];
                Buffer.BlockCopy(input, offset, inputData, 0, inputData.Length);
            }

            if (!CryptApi.CryptHashData(HashHandle, inputData, (uint)count, 0))
            {
                throw new Win32Exception();
            }
        }
        

        public byte[] GenerateSignature()
        {
            // CryptSignHash signs with the provider's key in a given slot, not with hKey. The size
            // query therefore tries the key-exchange slot first and then the signature slot, and
            // the slot that answers is used for the real call.
            uint keySpec = CryptApi.AT_KEYEXCHANGE;
            uint signatureLength = 0;
            byte[] buffer = null;
             
            if (CryptApi.CryptSignHashW(this.HashHandle, keySpec, null, 0, buffer, ref signatureLength) == false)
            {
                keySpec = CryptApi.AT_SIGNATURE;
                if (CryptApi.CryptSignHashW(this.HashHandle, keySpec, null, 0, buffer, ref signatureLength) == false)
                {
                    throw new Win32Exception();
                }
            }
              
            buffer = new byte[signatureLength];
            if (CryptApi.CryptSignHashW(this.HashHandle, keySpec, null, 0, buffer, ref signatureLength) == false)
            {
                throw new Win32Exception();
            }

            this.ClearInternal();
            
            return buffer;
        }

        public void Init(bool forSigning, string key)
        {
            // Releases the handles from any earlier use before acquiring new ones.
            this.ClearInternal();

            // The AES provider is tried first, with the default RSA provider as fallback; both are
            // verify contexts and need no stored container.
            if (!CryptApi.CryptAcquireContextW(ref hProv, null, CryptApi.MS_ENH_RSA_AES_PROV, CryptApi.PROV_RSA_AES, CryptApi.CRYPT_VERIFYCONTEXT))
            {
                if (!CryptApi.CryptAcquireContextW(ref hProv, null, CryptApi.MS_DEF_PROV, CryptApi.PROV_RSA_FULL, CryptApi.CRYPT_VERIFYCONTEXT))
                {
                    throw new Win32Exception();
                }
            }

            // Signing imports the text as a private key, verifying as a public key.
            if (forSigning)
            {
                this.hKey = CryptoKeyHelper.ImportPrivateKey(
                    this.hProv, key);
            }
            else
            {
                this.hKey = CryptoKeyHelper.ImportPublicKey(
                    this.hProv, key);
            }
        }

        public bool VerifySignature(byte[] signature)
        {
            // Checks the signature against the data hashed so far, using the imported public key;
            // signature must not be null.
            bool verified = CryptApi.CryptVerifySignatureW(
                HashHandle,
                signature,
                (uint)signature.Length,
                hKey,
                null,
                0
                );

            this.ClearInternal();

            return verified;
        }
        
        #endregion
    }
}
