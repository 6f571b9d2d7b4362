using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace JalvaRia.Net.Smime
{
    /// <summary>
    /// S/MIME の署名/正当性を検査するクラスです。
    /// </summary>
    public class SmimeSigner
    {
        /// <summary>
        /// certificates must hold at least one entry, and index 0 is the signer. With detached true
        /// the content is left out, so the result must be checked with the two-argument Verify.
        /// </summary>
        byte[] ComputeSignature(X509Certificate2[] certificates, byte[] data, SmimeSignHashAlgorithm algorithm, bool detached)
        {
            var SIGNED_MAIL_DATA_INFO = new ContentInfo(data);

            // 署名を使って Pkcs メッセージを作成します。

            // Create a Pkcs message with the message to be signed.
            var PKCS_METHOD = new SignedCms(SIGNED_MAIL_DATA_INFO, detached);

            // 署名を起動するための情報を保持する参照を作成します。
            // Create a reference to a structure that holds the information for the
            // signer that will initiate the signature.

            // The first certificate signs; all of them go into the message.
            var SIGNED_SECURE_CERTIFICATE = new CmsSigner(certificates[0]);

            // The signer's own certificate is added as well, so every passed certificate ends up
            // in the message.
            foreach (var cert in certificates)
            {
                SIGNED_SECURE_CERTIFICATE.Certificates.Add(cert);
            }

            SIGNED_SECURE_CERTIFICATE.DigestAlgorithm = new System.Security.Cryptography.Oid(SmimeSignHashAlgorithmConverter.ToOid(algorithm));
    
            // WholeChain embeds the signer's chain so the receiver can build it without local
            // intermediates.
            SIGNED_SECURE_CERTIFICATE.IncludeOption = X509IncludeOption.WholeChain;
            
            // Sign the message.
            PKCS_METHOD.ComputeSignature(SIGNED_SECURE_CERTIFICATE);

            // 出力オブジェクト配列を返します。
            // Return the signed Object value array.
            return PKCS_METHOD.Encode();
        }

        byte[] Verify(byte[] data)
        {
            // 署名を保持するデータから Asn.1 SignedCMS オブジェクトを作成します。
            // Create a Asn.1 Signed CMS object from the Object value array holding the signature.

            var PKCS_METHOD = new SignedCms();

            PKCS_METHOD.Decode(data);

            // false checks certificate validity and chain as well as the signature value. Any
            // failure throws instead of returning.
            PKCS_METHOD.CheckSignature(false);

            // 出力リソースを返します。
            return PKCS_METHOD.ContentInfo.Content;
        }

        byte[] Verify(byte[] data, byte[] originalData)
        {
            var SIGNED_MAIL_DATA_INFO = new ContentInfo(originalData);

            // A detached signature carries no content, so the original bytes must be set before
            // Decode for the check to cover them.
            var PKCS_METHOD = new SignedCms(SIGNED_MAIL_DATA_INFO, true);

            PKCS_METHOD.Decode( data );

            PKCS_METHOD.CheckSignature(false);
            return originalData;
        }
    }
}
