/*
 * Checks RsaSignHashPInvokeProvider in both directions against .NET's RSA: a .NET signature must
 * verify through the provider, and a provider signature must verify in .NET. Each signature is
 * byte-reversed as it passes between the two, matching the provider's reverse byte order.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using JalvaRia.Net.Dkim;
using Xunit;

namespace DkimAgents.Tests
{
    /// <summary>
    /// RsaSignHashPInvokeProvider through the CryptoAPI stand-in, checked against .NET's own RSA.
    /// </summary>
    public class RsaProviderTests
    {
        private static readonly byte[] Data = Encoding.ASCII.GetBytes("from:Alice <alice@example.org>\r\nsubject:Quarterly figures\r\n");

        [Fact]
        public void VerifiesAsDkimAuthenticatorDoes()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                byte[] signature = rsa.SignData(Data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                Array.Reverse(signature);
                string publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());

                Assert.True(Verify(publicKey, Data, signature));
                byte[] changed = (byte[])Data.Clone();
                // Flipping one bit of the data must make verification fail, so the true result
                // above cannot come from a check that accepts anything.
                changed[5] ^= 1;
                Assert.False(Verify(publicKey, changed, signature));
            }
        }

        [Fact]
        public void SignsSoThatDotNetVerifies()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                RsaSignHashPInvokeProvider signer = new RsaSignHashPInvokeProvider { Algorithm = DkimHashAlgorithm.sha1 };
                // Init(true, …) takes a base64 PKCS#1 private key for signing, while Verify calls
                // Init(false, …) with a base64 SubjectPublicKeyInfo public key.
                signer.Init(true, Convert.ToBase64String(rsa.ExportRSAPrivateKey()));
                signer.BlockUpdate(Data, 0, Data.Length);
                byte[] signature = signer.GenerateSignature();
                Array.Reverse(signature);

                Assert.True(rsa.VerifyData(Data, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            }
        }

        private static bool Verify(string publicKey, byte[] data, byte[] signature)
        {
            // Uses SHA-256, the hash the .NET signature above was made with.
            RsaSignHashPInvokeProvider verifier = new RsaSignHashPInvokeProvider { Algorithm = DkimHashAlgorithm.sha256 };
            verifier.Init(false, publicKey);
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }
    }
}
