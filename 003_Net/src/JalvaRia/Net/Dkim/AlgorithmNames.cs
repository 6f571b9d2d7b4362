namespace JalvaRia.Net.Dkim
{
    /// <summary>
    /// Algorithm and canonicalization names of the a= and c= tags (RFC 6376).
    /// </summary>
    internal static class AlgorithmNames
    {
        public const string Rsa_sha1 = "rsa-sha1";
        public const string Rsa_sha256 = "rsa-sha256";
        public const string Relaxed = "relaxed";
    }
}
