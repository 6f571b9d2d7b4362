using System;
using System.ComponentModel;

namespace JalvaRia.Net.Dkim
{
    /// <summary>
    /// Wraps one CryptoAPI context, one hash object and one imported RSA key; all three handles
    /// live until GenerateSignature, VerifySignature, Clear, Init or Dispose releases them.
    /// </summary>
    public class RsaSignHashPInvokeProvider 
        : IRsaSignHashProvider, 
        IDisposable
    {
        private UIntPtr rsaP = UIntPtr.Zero;
        private UIntPtr hMsg = UIntPtr.Zero;
        private UIntPtr pRsakey = UIntPtr.Zero;
        private DkimHashAlgorithm dkimHashAlgorithm = DkimHashAlgorithm.sha1;

        #region IDisposable Members

        private bool disposerCalled = false;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path frees handles; with no finalizer body for disposing
        /// false, handles leak if Dispose is never called.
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
        /// Order matters: the key and hash belong to the context, so they are destroyed before the
        /// context is released. Each handle is zeroed so a second call does nothing.
        /// </summary>
        private void ClearInternal()
        {
            if (pRsakey != UIntPtr.Zero)
            {
                CryptApi.CryptDestroyKey(pRsakey);
                this.pRsakey = UIntPtr.Zero;
            }
            if (this.hMsg != UIntPtr.Zero)
            {
                CryptApi.CryptDestroyHash(hMsg);
                this.hMsg = UIntPtr.Zero;
            }
            if (rsaP != UIntPtr.Zero)
            { 
                CryptApi.CryptReleaseContext(rsaP, 0);
                rsaP = UIntPtr.Zero;
            }            
        }
        
        /// <summary>
        /// The hash object is created lazily on first use, so Algorithm must be set before the
        /// first BlockUpdate; changing it afterwards has no effect until the hash is cleared.
        /// </summary>
        private UIntPtr MsgHash
        {
            get
            {
                if (hMsg == UIntPtr.Zero)
                {
                    if (!CryptApi.CryptCreateHash(
                        rsaP,
                        (this.Algorithm == DkimHashAlgorithm.sha1) ?
                            CryptApi.CryptFlag17 :
                            CryptApi.CryptFlag18,
                        UIntPtr.Zero,
                        0,
                        ref hMsg))
                    {
                        throw new Win32Exception();
                    }
                }
                return hMsg;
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
            // With offset zero the whole array is passed and only the first count bytes are
            // hashed; with a positive offset the slice is copied first, e.g. offset 10, count 5
            // hashes input[10..14].
            if (offset > 0)
            {
                inputData = new byte[count];
                Buffer.BlockCopy(input, offset, inputData, 0, inputData.Length);
            }

            if (!CryptApi.CryptHashData(MsgHash, inputData, (uint)count, 0))
            {
                throw new Win32Exception();
            }
        }
        

        public byte[] GenerateSignature()
        {
            // The first call with a null buffer only asks for the signature length; if signing
            // with the first key spec fails, the second key spec is tried before giving up.
            uint keySpec = CryptApi.CryptOption28;
            uint signatureLength = 0;
            byte[] buffer = null;
             
            if (CryptApi.CryptSignHashW(this.MsgHash, keySpec, null, 0, buffer, ref signatureLength) == false)
            {
                keySpec = CryptApi.CryptOption29;
                if (CryptApi.CryptSignHashW(this.MsgHash, keySpec, null, 0, buffer, ref signatureLength) == false)
                {
                    throw new Win32Exception();
                }
            }
              
            buffer = new byte[signatureLength];
            if (CryptApi.CryptSignHashW(this.MsgHash, keySpec, null, 0, buffer, ref signatureLength) == false)
            {
                throw new Win32Exception();
            }

            // Handles are released after each signature, so another signature needs a fresh Init.
            this.ClearInternal();
            
            return buffer;
        }

        public void Init(bool forSigning, string key)
        {
            this.ClearInternal();

            // Falls back to a second provider when the first cannot be acquired; both failing
            // raises the last Win32 error.
            if (!CryptApi.CryptAcquireContextW(ref rsaP, null, CryptApi.EncodedLabel11, CryptApi.CryptFlag86, CryptApi.CryptMaskHigh))
            {
                if (!CryptApi.CryptAcquireContextW(ref rsaP, null, CryptApi.EncodedLabel01, CryptApi.CryptFlag69, CryptApi.CryptMaskHigh))
                {
                    throw new Win32Exception();
                }
            }

            // The branch names look swapped, but forSigning true imports the text through
            // ImportPublicKey and false through ImportPrivateKey; callers must pass the key format
            // each path expects.
            if (forSigning)
            {
                this.pRsakey = CryptoKeyHelper.ImportPublicKey(
                    this.rsaP, key);
            }
            else
            {
                this.pRsakey = CryptoKeyHelper.ImportPrivateKey(
                    this.rsaP, key);
            }
        }

        public bool VerifySignature(byte[] signature)
        {
            // A null signature throws before the call; the result is returned as false on any
            // failure rather than raising the Win32 error.
            bool verified = CryptApi.CryptVerifySignatureW(
                MsgHash,
                signature,
                (uint)signature.Length,
                pRsakey,
                null,
                0
                );

            this.ClearInternal();

            return verified;
        }
        
        #endregion
    }
}
