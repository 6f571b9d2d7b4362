namespace JalvaRia.Net.Dkim
{
    /// <summary>
    /// Base64 body hashes of an empty body (RFC 6376 section 3.4.3 and 3.4.4): simple hashes a
    /// single CRLF, relaxed hashes nothing.
    /// </summary>
    internal static class DkimCanon
    {
        public const string sha1_simple_simple = "uoq1oCgLlTqpdDX/iUbLy7J1Wic=";
        public const string sha256_simple_simple = "frcCV1k9oG9oKj3dpUqdJg1PxRT2RSN/XKdLCPjaYaY=";
        public const string sha1_relaxed_relaxed = "2jmj7l5rSw0yVb/vlWAYkK/YBwk=";
        public const string sha256_relaxed_relaxed = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";
    }
}
