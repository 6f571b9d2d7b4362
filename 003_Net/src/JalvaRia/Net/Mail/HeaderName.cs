/*
 * Gathers as constants the strings the mail code uses for header names, MIME parameter names,
 * content types and a disposition value, plus a tab. Header names keep their RFC capitalization,
 * while parameter names and types are lower case.
 */
namespace JalvaRia.Net.Mail
{
    /// <summary>
    /// Header, parameter and content type names of RFC 5322, RFC 2045 and RFC 6376.
    /// </summary>
    internal static class HeaderName
    {
        /// <summary>
        /// This is a Content-Disposition value, not a header name.
        /// </summary>
        public const string AttachmentDisposition = "attachment";
        public const string Bcc = "Bcc";
        /// <summary>
        /// Parameter names such as boundary, charset and name are lower case, as written inside a
        /// Content-Type or Content-Disposition value.
        /// </summary>
        public const string Boundary = "boundary";
        public const string Cc = "Cc";
        public const string Charset = "charset";
        public const string ContentDescription = "Content-Description";
        public const string ContentDisposition = "Content-Disposition";
        public const string ContentID = "Content-ID";
        public const string ContentLocation = "Content-Location";
        public const string ContentTransferEncoding = "Content-Transfer-Encoding";
        public const string ContentType = "Content-Type";
        /// <summary>
        /// This holds only the top-level type, without '/', unlike ContentTypeTextPlain, which is a
        /// full media type.
        /// </summary>
        public const string ContentTypeText = "text";
        public const string ContentTypeTextHtml = "text/html";
        public const string ContentTypeTextPlain = "text/plain";
        public const string DKIMSignature = "DKIM-Signature";
        public const string Date = "Date";
        public const string From = "From";
        public const string InReplyTo = "In-Reply-To";
        public const string MessageID = "Message-ID";
        public const string MimeVersion = "MIME-Version";
        /// <summary>
        /// This holds only the type and its slash, the start shared by every multipart type, such
        /// as the three below.
        /// </summary>
        public const string MultiPart = "multipart/";
        public const string MultiPartAlternative = "multipart/alternative";
        public const string MultiPartMixed = "multipart/mixed";
        public const string MultiPartRelated = "multipart/related";
        public const string Name = "name";
        public const string Received = "Received";
        public const string Received_Date = "Received-Date";
        public const string References = "References";
        public const string ReplyTo = "Reply-To";
        public const string ReturnPath = "Return-Path";
        public const string Sender = "Sender";
        public const string Subject = "Subject";
        /// <summary>
        /// A tab, not a header: the whitespace that may begin a folded header line under RFC 5322.
        /// </summary>
        public const string Tab = "\t";
        public const string To = "To";
        public const string X_Sender = "X-Sender";
    }
}
