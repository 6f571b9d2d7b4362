/*
 * Maps each SmimeEncryptAlgorithm value to an OID string taken from StringTable, to be used as the
 * content-encryption algorithm of an enveloped CMS message.
 */
namespace JalvaRia.Net.Smime
{
    public static class SmimeEncryptAlgorithmConverter
    {
        public static string ToOid(SmimeEncryptAlgorithm algorithm)
        {
            // The default is the same table entry as RC4, so an enum value with no case below
            // returns that OID instead of failing.
            string oid = StringTable.bfd(10336);
            switch (algorithm)
            {
                case SmimeEncryptAlgorithm.RC2:
                    oid = StringTable.bfd(10735);
                    break;
                case SmimeEncryptAlgorithm.RC4:
                    oid = StringTable.bfd(10336);
                    break;
                case SmimeEncryptAlgorithm.DES:
                    oid = StringTable.bfd(10697);
                    break;
                case SmimeEncryptAlgorithm.E3DES:
                    oid = StringTable.bfd(10624);
                    break;
                case SmimeEncryptAlgorithm.RAES_PKCS1_v15_128:
                    oid = StringTable.bfd(10613);
                    break;
                case SmimeEncryptAlgorithm.RAES_PKCS1_v15_192:
                    oid = StringTable.bfd(10552);
                    break;
                case SmimeEncryptAlgorithm.RAES_PKCS1_v15_256:
                    oid = StringTable.bfd(10905);
                    break;
                // Each OAEP case returns the same table entry as the PKCS1 v1.5 case of equal key
                // size, so the OID alone cannot tell the two padding modes apart and callers must
                // keep the enum value for that.
                case SmimeEncryptAlgorithm.RAES_OAEP_128:
                    oid = StringTable.bfd(10613);
                    break;
                case SmimeEncryptAlgorithm.RAES_OAEP_192:
                    oid = StringTable.bfd(10552);
                    break;
                case SmimeEncryptAlgorithm.RAES_OAEP_256:
                    oid = StringTable.bfd(10905);
                    break;
            }
            return oid;
        }
    }
}
