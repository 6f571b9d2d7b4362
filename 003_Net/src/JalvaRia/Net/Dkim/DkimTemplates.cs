namespace JalvaRia.Net.Dkim
{
    /// <summary>
    /// Name formats of DKIM DNS lookups.
    /// </summary>
    internal static class DkimTemplates
    {
        /// <summary>
        /// The key record of selector {0} in domain {1} (RFC 6376 section 3.6.2.1).
        /// </summary>
        public const string PublicKeyQuery = "{0}._domainkey.{1}";
    }
}
