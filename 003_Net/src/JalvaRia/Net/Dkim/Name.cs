/*
 * Gives each DKIM-Signature tag its literal name as written before '=' in the header, so code can
 * refer to tags by constant.
 */
namespace JalvaRia.Net.Dkim
{
    /// <summary>
    /// Tag names of the DKIM-Signature header (RFC 6376 section 3.5).
    /// </summary>
    internal static class Name
    {
        public const string Version = "v";
        public const string A = "a";
        public const string B = "b";
        public const string C = "c";
        public const string D = "d";
        public const string H = "h";
        public const string I = "i";
        public const string L = "l";
        public const string S = "s";
        public const string Bh = "bh";
    }
}
