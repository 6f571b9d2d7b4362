// Stand-in for the mail server's transport API (Microsoft.Exchange.Data.Transport): only what the
// agents call, plus the constructors a host needs. The MIME work is handed on to MimeKit.
using System;
using System.IO;
using MimeKit;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    /// <summary>
    /// The server that hands itself to an agent factory.
    /// </summary>
    public class SmtpServer
    {
    }

    /// <summary>
    /// A message in transport: its MIME, its envelope sender and how its sender authenticated.
    /// </summary>
    public class MailItem
    {
        private byte[] mime;
        private EmailMessage message;
        private readonly bool isSystemMessage;

        public MailItem(byte[] mime, RoutingAddress fromAddress, bool isSystemMessage = false, string originalAuthenticator = null)
        {
            this.mime = mime;
            this.FromAddress = fromAddress;
            this.isSystemMessage = isSystemMessage;
            this.OriginalAuthenticator = originalAuthenticator;
        }

        public EmailMessage Message
        {
            get
            {
                if (message == null)
                {
                    message = new EmailMessage(MimeMessage.Load(new MemoryStream(mime, false)), isSystemMessage);
                }
                return message;
            }
        }

        public RoutingAddress FromAddress { get; set; }

        public string OriginalAuthenticator { get; private set; }

        /// <summary>
        /// The MIME as it stands, with every change made through Message.
        /// </summary>
        public Stream GetMimeReadStream()
        {
            if (message != null && message.MimeDocument.Modified)
            {
                MemoryStream written = new MemoryStream();
                FormatOptions options = FormatOptions.Default.Clone();
                options.NewLineFormat = NewLineFormat.Dos;
                message.MimeDocument.Message.WriteTo(options, written);
                mime = written.ToArray();
                message.MimeDocument.Modified = false;
            }
            return new MemoryStream(mime, false);
        }

        /// <summary>
        /// What is written replaces the message once the stream is closed.
        /// </summary>
        public Stream GetMimeWriteStream()
        {
            return new ReplacingStream(this);
        }

        private sealed class ReplacingStream : MemoryStream
        {
            private MailItem owner;

            public ReplacingStream(MailItem owner)
            {
                this.owner = owner;
            }

            protected override void Dispose(bool disposing)
            {
                if (owner != null)
                {
                    owner.mime = ToArray();
                    owner.message = null;
                    owner = null;
                }
                base.Dispose(disposing);
            }
        }
    }

    /// <summary>
    /// An SMTP address; the empty address is the null reverse path "&lt;&gt;".
    /// </summary>
    public struct RoutingAddress
    {
        private readonly string address;

        public RoutingAddress(string address)
        {
            this.address = address == null ? string.Empty : address.Trim().Trim('<', '>');
        }

        /// <summary>
        /// The part before the last '@', or null when there is none.
        /// </summary>
        public string LocalPart
        {
            get
            {
                int at = address == null ? -1 : address.LastIndexOf('@');
                return at == -1 ? null : address.Substring(0, at);
            }
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(address) ? "<>" : address;
        }
    }

    /// <summary>
    /// An SMTP reply: status code, enhanced status code and text lines.
    /// </summary>
    public struct SmtpResponse
    {
        public SmtpResponse(string statusCode, string enhancedStatusCode, params string[] statusText)
        {
            StatusCode = statusCode;
            EnhancedStatusCode = enhancedStatusCode;
            StatusText = statusText;
        }

        public string StatusCode { get; }

        public string EnhancedStatusCode { get; }

        public string[] StatusText { get; }

        public override string ToString()
        {
            return StatusCode + " " + EnhancedStatusCode + " " + string.Join(" ", StatusText ?? new string[0]);
        }
    }
}
