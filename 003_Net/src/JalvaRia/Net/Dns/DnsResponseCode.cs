namespace JalvaRia.Net.Dns
{
    /// <summary>
    /// Error codes for DNS failures that carry no response code of their own.
    /// </summary>
    internal static class DnsResponseCode
    {
        public const int NSDNS_RCODE_UNDEFINED = -1;
    }
}
