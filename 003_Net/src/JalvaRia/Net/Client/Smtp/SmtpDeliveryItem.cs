/*
 * Holds what one SMTP delivery needs: the envelope sender, the recipients and a stream with the
 * message data, either given directly or taken from a MailMessage. The properties are plain fields
 * with no checks.
 */
using System.IO;

using JalvaRia.Net.Mail;

namespace JalvaRia.Net.Client.Smtp
{
    public class SmtpDeliveryItem
    {
        private MailAddress sender;
        private MailAddressCollection recipients;
        private Stream mailStream;

        public SmtpDeliveryItem(MailAddress sender, MailAddressCollection recipients, Stream mailStream)
        {
            this.Sender = sender;
            this.Recipients = recipients;
            this.MailStream = mailStream;
        }

        public SmtpDeliveryItem(MailMessage mail)
        {
            // The return path is the sender when it is set or when an empty one is requested;
            // otherwise From is used. For example, ReturnPath empty and UseEmptyReturnPath false
            // gives From.
            this.Sender = (mail.UseEmptyReturnPath || (!mail.ReturnPath.IsEmpty)) ? mail.ReturnPath : mail.From;
            this.Recipients = mail.AllRecipients;
            this.MailStream = mail.GetStream();
        }

        public MailAddress Sender
        {
            get
            {
                return sender;
            }
            set
            {
                sender = value;
            }
        }

        public MailAddressCollection Recipients
        {
            get
            {
                return recipients;
            }
            set
            {
                recipients = value;
            }
        }

        public Stream MailStream
        {
            get
            {
                return mailStream;
            }
            set
            {
                mailStream = value;
            }
        }
    }
}
