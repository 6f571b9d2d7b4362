/*
 * Wraps raw bytes in a CMS enveloped message for a set of recipient certificates, and unwraps such
 * messages back to their content, using EnvelopedCms. Encrypt turns the enum into an algorithm OID
 * through SmimeEncryptAlgorithmConverter. Decrypt chooses where to find the key from the
 * certificates it is given.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace JalvaRia.Net.Smime
{
    /// <summary>
    /// S/MIME を暗号化/復号化するクラスです。
    /// </summary>
    public class SmimeEncryptor
    {
        byte[] Encrypt(X509Certificate2[] certificates, byte[] data, SmimeEncryptAlgorithm algorithm)
        {
            // 符号化対象を設定します。
            var CONTENT = new ContentInfo(data);

            // One recipient is added for each certificate, in array order, and each recipient's
            // public key wraps the content-encryption key.
            CmsRecipientCollection RECIPIENTS = new CmsRecipientCollection();

            // 以下は相手先の公開鍵の作成です。
            foreach (var certificate in certificates)
            {
                RECIPIENTS.Add(new CmsRecipient(certificate));
            }

            var PKCS_METHOD = new EnvelopedCms(CONTENT, new AlgorithmIdentifier(new System.Security.Cryptography.Oid(SmimeEncryptAlgorithmConverter.ToOid(algorithm))));

            // The three PKCS1 v1.5 sizes share OIDs with the OAEP sizes, so this unencrypted
            // document-name attribute is the only thing that separates their output here.
            if (algorithm == SmimeEncryptAlgorithm.RAES_PKCS1_v15_128 || algorithm == SmimeEncryptAlgorithm.RAES_PKCS1_v15_192 || algorithm == SmimeEncryptAlgorithm.RAES_PKCS1_v15_256)
                PKCS_METHOD.UnprotectedAttributes.Add(new Pkcs9DocumentName(StringTable.bfd(10450)));

            // 暗号化を作成し暗号化された署名情報を生成します。
            // この手順により Cryptographic Message syntax を計算します。
            PKCS_METHOD.Encrypt(RECIPIENTS);


            // 出力結果
            return PKCS_METHOD.Encode();
        }

        byte[] Decrypt(byte[] data, X509Certificate2Collection certificates)
        {
            // 出力結果を含む PKSC Method を作成します。
            var PKCS_METHOD = new EnvelopedCms();

            // Cryptographic Message syntax のデコードをします。
            PKCS_METHOD.Decode(data);

            // A null or empty collection falls back to the parameterless Decrypt, which searches
            // the system certificate stores for a matching private key; otherwise only the given
            // certificates are tried.
            if (certificates != null)
            {
                if (certificates.Count > 0)
                    PKCS_METHOD.Decrypt(certificates);
                else
                    PKCS_METHOD.Decrypt();
            }
            else
            {
                PKCS_METHOD.Decrypt();
            }
            // 出力結果を返します。
            return PKCS_METHOD.ContentInfo.Content;
        }
    }
}
