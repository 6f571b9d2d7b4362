/*
 * Maps each SmimeSignHashAlgorithm value to a digest OID string taken from StringTable, to be used
 * as a signer's DigestAlgorithm.
 */
namespace JalvaRia.Net.Smime
{
    public static class SmimeSignHashAlgorithmConverter
    {
        public static string ToOid(SmimeSignHashAlgorithm algorithm)
        {
            // Enum values without a case below keep this default entry instead of raising an
            // error.
            string oid = StringTable.bfd(14391);
            switch (algorithm)
            {
                case SmimeSignHashAlgorithm.SHA256:
                    oid = StringTable.bfd(14338);
                    break;
                case SmimeSignHashAlgorithm.SHA384:
                    oid = StringTable.bfd(14824);
                    break;
                case SmimeSignHashAlgorithm.SHA512:
                    oid = StringTable.bfd(14803);
                    break;
                case SmimeSignHashAlgorithm.MD5:
                    oid = StringTable.bfd(14751);
                    break;
            }
            return oid;
        }
    }
}
