// Stand-in for the mail server's message model (Microsoft.Exchange.Data.Transport.Email), read
// from a MimeKit message.
using System.Collections.Generic;
using System.Linq;
using MimeKit;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        private readonly MimeMessage message;

        internal EmailMessage(MimeMessage message, bool isSystemMessage)
            : this(new MimeDocument(message), isSystemMessage)
        {
        }

        private EmailMessage(MimeDocument document, bool isSystemMessage)
        {
            this.message = document.Message;
            MimeDocument = document;
            IsSystemMessage = isSystemMessage;
        }

        public MimeDocument MimeDocument { get; }

        public Microsoft.Exchange.Data.Mime.MimePart RootPart
        {
            get { return MimeDocument.RootPart; }
        }

        public EmailRecipient Sender
        {
            get { return EmailRecipient.From(message.Sender); }
        }

        public EmailRecipient From
        {
            get { return EmailRecipient.From(message.From.Mailboxes.FirstOrDefault()); }
        }

        public EmailRecipientCollection To
        {
            get { return new EmailRecipientCollection(message.To.Mailboxes); }
        }

        public EmailRecipientCollection Cc
        {
            get { return new EmailRecipientCollection(message.Cc.Mailboxes); }
        }

        public string Subject
        {
            get { return message.Subject; }
        }

        /// <summary>
        /// The Message-ID as the header writes it, angle brackets included.
        /// </summary>
        public string MessageId
        {
            get { return message.Headers[MimeKit.HeaderId.MessageId]; }
        }

        public bool IsSystemMessage { get; }

        public IEnumerable<Attachment> Attachments
        {
            get { return message.Attachments.Select(entity => new Attachment(MimeDocument, entity)).ToList(); }
        }

        /// <summary>
        /// The application/ms-tnef part of the message, or null.
        /// </summary>
        public Microsoft.Exchange.Data.Mime.MimePart TnefPart
        {
            get
            {
                MimeEntity tnef = message.BodyParts.FirstOrDefault(entity => entity.ContentType.IsMimeType("application", "ms-tnef"));
                return tnef == null ? null : new Microsoft.Exchange.Data.Mime.MimePart(MimeDocument, tnef.Headers, tnef);
            }
        }

        internal static EmailMessage Embedded(MimeDocument document, MimeMessage embedded)
        {
            return new EmailMessage(new MimeDocument(embedded, document), false);
        }
    }

    public class EmailRecipient
    {
        public string DisplayName { get; private set; }

        public string SmtpAddress { get; private set; }

        internal static EmailRecipient From(MailboxAddress mailbox)
        {
            return mailbox == null ? null : new EmailRecipient { DisplayName = mailbox.Name, SmtpAddress = mailbox.Address };
        }
    }

    public class EmailRecipientCollection
    {
        private readonly List<EmailRecipient> recipients;

        internal EmailRecipientCollection(IEnumerable<MailboxAddress> mailboxes)
        {
            recipients = mailboxes.Select(EmailRecipient.From).ToList();
        }

        public int Count
        {
            get { return recipients.Count; }
        }

        public EmailRecipient this[int index]
        {
            get { return recipients[index]; }
        }
    }

    public class Attachment
    {
        private readonly MimeDocument document;
        private readonly MimeEntity entity;

        internal Attachment(MimeDocument document, MimeEntity entity)
        {
            this.document = document;
            this.entity = entity;
        }

        /// <summary>
        /// The media type, such as "application/ms-tnef".
        /// </summary>
        public string ContentType
        {
            get { return entity.ContentType.MimeType; }
        }

        public Microsoft.Exchange.Data.Mime.MimePart MimePart
        {
            get { return new Microsoft.Exchange.Data.Mime.MimePart(document, entity.Headers, entity); }
        }

        /// <summary>
        /// The message a message/rfc822 attachment carries, or null.
        /// </summary>
        public EmailMessage EmbeddedMessage
        {
            get
            {
                MessagePart part = entity as MessagePart;
                return part == null || part.Message == null ? null : EmailMessage.Embedded(document, part.Message);
            }
        }
    }
}
