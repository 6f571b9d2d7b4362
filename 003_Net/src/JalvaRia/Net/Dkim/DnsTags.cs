namespace JalvaRia.Net.Dkim
{
    /// <summary>
    /// Tags of a DKIM key record (RFC 6376 section 3.6.1).
    /// </summary>
    internal static class DnsTags
    {
        public const string PublicKey = "p";
        public const string ServiceType = "s";
        public const string DefaultServiceType = "*";
    }
}
