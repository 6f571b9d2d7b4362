/*
 * Hooks a routing agent into the Exchange transport categorized-message event. For each message,
 * it asks a COM DKIMSigner whether the message should be signed, repairs folded headers inside
 * 7-bit TNEF attachments, signs the full MIME content and writes the signed bytes back. The
 * eligibility test sees only a short text summary built by EmlSerialize. Signing sees the whole
 * MIME stream, read after the header repair, so the repair must come first to be covered by the
 * signature. A non-empty NewMailFromAddress from the signer can then replace the envelope sender.
 * Failures go to a per-day log file near the agent and, when a signer exists, to its log.
 */
namespace DkimOutboundAgent
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Reflection;
    using System.Globalization;
    using System.Text;
    using Microsoft.Exchange.Data.Transport;
    using Microsoft.Exchange.Data.Transport.Email;
    using Microsoft.Exchange.Data.Transport.Routing;
    using EADKIMMgrObjLib;

    /// <summary>
    /// Each CreateAgent call returns a fresh DKSigner with its own event subscription; DKSigner
    /// holds no fields, so agents share nothing through it.
    /// </summary>
    public sealed class DKSignerFactory : RoutingAgentFactory
    {
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            return new DKSigner();
        }
    }

    public class DKSigner : RoutingAgent
    {
        public DKSigner()
        {
            // This subscription is the only link to the transport pipeline; without it
            // OnCategorizedMessageEvent never runs.
            this.OnCategorizedMessage += new CategorizedMessageEventHandler(this.OnCategorizedMessageEvent);
        }

        /// <summary>
        /// Runs once per categorized message and creates its own signer object on each run.
        /// </summary>
        public void OnCategorizedMessageEvent(CategorizedMessageEventSource source, QueuedMessageEventArgs e)
        {
            DKIMSigner DK = null;

            try
            {
                // The signer is a COM object created from its class id; where COM does not know
                // the class id, the signer class that carries it is created directly.
                DK = (DKIMSigner)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("5865EA97-AC74-4c0f-9E35-84C24B3F31A8")) ?? typeof(DKIMSigner));

                DK.WriteVerboseLog("Triggered On MAIL event");
                DK.WriteVerboseLog("*** START O365 EADKIMAgent() in Version :3.8 ***");

                // The summary is used only by the eligibility test; the bytes that are actually
                // signed come from GetMsgContent below.
                byte[] emlContent = this.EmlSerialize(e.MailItem.Message); // for signing check

                // An exception in the eligibility test or in the TNEF repair is logged here, and
                // execution still reaches the signing step.
                try
                {
                    // A false result ends processing with the message unmodified; DumpLog is
                    // called before returning so the lines logged so far are not lost.
                    if (!DK.TestConfigEx(emlContent, e.MailItem.Message.IsSystemMessage))
                    {
                        DK.WriteVerboseLog("Message not eligible for signing");
                        DK.DumpLog();
                        DK = null;
                        return;
                    }

                    DK.WriteVerboseLog("Message is eligible for signing");

                    this.FixWrappedAttachmentHeaders(DK, e.MailItem.Message);
                }
                catch (Exception ed)
                {
                    DK.WriteVerboseLog("Error while fixing headers");
                    DK.AppendLog(ed.ToString());
                }

                DK.WriteVerboseLog("Header Fixed");

                // Read after FixWrappedAttachmentHeaders, so the repaired attachment bytes are
                // what gets signed and later written back.
                byte[] mimeContent = this.GetMsgContent(e.MailItem); // for send
                byte[] signedMimeContent = (byte[])DK.SignContentEx(mimeContent, e.MailItem.Message.IsSystemMessage);

                // A null or empty result from SignContentEx leaves the original MIME in place;
                // otherwise the signed bytes replace the whole message content.
                if (signedMimeContent != null && signedMimeContent.Length > 0)
                {
                    DK.WriteVerboseLog("Successfully Signed and got the output");
                    using (Stream stream = e.MailItem.GetMimeWriteStream())
                    {
                        stream.Write(signedMimeContent, 0, signedMimeContent.Length);
                        stream.Close();
                    }
                }

                DK.WriteVerboseLog("Updated MimeStream");

                // The envelope sender is rewritten only when the signer supplies an address and
                // the current local part, trimmed of spaces, is non-empty and not exactly
                // "mailerdaemon" (case-sensitive compare). For example, a local part of " bob "
                // becomes "bob" and is replaced, while an empty local part keeps the null sender.
                if (DK.NewMailFromAddress.Length > 0)
                {
                    // We must check first that this is not a null address.  Some messages sources have a null address.
                    string orgFromAddress = e.MailItem.FromAddress.LocalPart == null ? string.Empty : e.MailItem.FromAddress.LocalPart;
                    orgFromAddress = orgFromAddress.Trim(" ".ToCharArray());
                    DK.WriteVerboseLog(string.Format(CultureInfo.InvariantCulture, "mail sender address -> {0}", orgFromAddress));

                    if (orgFromAddress.Length > 0 && string.Compare(orgFromAddress, "mailerdaemon") != 0)
                    {
                        DK.WriteVerboseLog("changing sender address -> " + DK.NewMailFromAddress);
                        e.MailItem.FromAddress = new RoutingAddress(DK.NewMailFromAddress);
                    }
                    else
                    {
                        DK.WriteVerboseLog("null sender address.  No need to change.");
                    }
                }

                DK.WriteVerboseLog("*** End OnCategorized() ***");
                DK.DumpLog();
                DK = null;
            }
            catch (Exception ex)
            {
                // Any failure, including creating the COM object, lands here. The formatted
                // message and stack trace go to the file log, and also to the signer log when the
                // signer was created.
                string errorMessage = string.Format(EmbeddedStrings.GetString(5332), ex.Message, ex.StackTrace);
                this.AppendToFile(errorMessage);
                if (DK != null)
                {
                    DK.WriteVerboseLog(EmbeddedStrings.GetString(5321));
                    DK.AppendLog(errorMessage);
                }
            }
        } // End of OnCategorizedMessageEvent

        /// <summary>
        /// Walks the attachments of one message. Only attachments with content type
        /// application/ms-tnef (case-insensitive) and 7-bit transfer encoding are rewritten, and
        /// only those are checked for an embedded message to recurse into.
        /// </summary>
        private void FixWrappedAttachmentHeaders(DKIMSigner DK, EmailMessage message)
        {
            foreach (Attachment attachment in message.Attachments)
            {
                if (string.Compare(attachment.ContentType, "application/ms-tnef", true) == 0 &&
                    attachment.MimePart.ContentTransferEncoding == Microsoft.Exchange.Data.Mime.ContentTransferEncoding.SevenBit)
                {
                    DK.WriteVerboseLog("fixing headers on tnef attachment");
                    byte[] originalAttachmentData = ReadAllBytes(attachment.MimePart.GetContentReadStream());
                    FixWrappedHeaders fixWrappedHeaders = new FixWrappedHeaders();
                    // Fix returns null when it finds no header block or no header that needs
                    // changing; the attachment is then left as it is.
                    byte[] fixedAttachmentData = fixWrappedHeaders.Fix(originalAttachmentData);
                    if (fixedAttachmentData != null)
                    {
                        DK.WriteVerboseLog("ATTACHMENT - fixing attachment headers");
                        MemoryStream stream = new MemoryStream();
                        stream.Write(fixedAttachmentData, 0, fixedAttachmentData.Length);
                        // Rewound so SetContentStream reads the fixed bytes from the start; the
                        // attachment keeps its original transfer encoding.
                        stream.Seek(0, System.IO.SeekOrigin.Begin);
                        // At log level 1, both the original and the fixed bytes are dumped as
                        // UTF-8 text so they can be compared.
                        if(DK.GetLogLevel() == 1 )
                        {
                            DK.WriteVerboseLog("ATTACHMENT - Original message starting");
                            DK.AppendLog(System.Text.Encoding.UTF8.GetString(originalAttachmentData));
                            DK.WriteVerboseLog("ATTACHMENT - fixed message starting");
                            DK.AppendLog(System.Text.Encoding.UTF8.GetString(fixedAttachmentData));
                        }
                        DK.WriteVerboseLog("ATTACHMENT - now setting new content stream");
                        attachment.MimePart.SetContentStream(attachment.MimePart.ContentTransferEncoding, stream, Microsoft.Exchange.Data.Mime.CachingMode.Copy);
                        DK.WriteVerboseLog("ATTACHMENT - Set new attachment content");
                    }

                    if (attachment.EmbeddedMessage != null)
                    {
                        this.FixWrappedAttachmentHeaders(DK, attachment.EmbeddedMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Sizes the buffer from stream.Length, so the stream must report its length. It keeps
        /// calling Read until the buffer is full or Read returns 0; in the latter case the unread
        /// tail stays zero.
        /// </summary>
        private byte[] ReadAllBytes(Stream stream)
        {
            byte[] buf = new byte[stream.Length];
            for (int read = 0, toRead = buf.Length; ;)
            {
                read = stream.Read(buf, buf.Length - toRead, toRead);
                toRead -= read;
                if (read == 0 || toRead == 0)
                {
                    break;
                }
            }
            return buf;
        }

        private byte[] GetMsgContent(MailItem mailItem)
        {
            using (Stream stream = mailItem.GetMimeReadStream())
            {
                byte[] mimeContent = ReadAllBytes(stream);
                stream.Close();

                return mimeContent;
            }
        }

        /// <summary>
        /// Builds a comma-separated text summary for the eligibility test: sender, subject, tagged
        /// To and Cc lists, the Message-Id without angle brackets and a TNEF marker. Example: From
        /// Ann with address X, subject Hi, one To recipient Bob with address Y and Message-Id
        /// &lt;m1&gt; gives "Ann, X, Hi, |(To)Bob, Y, id = m1, ".
        /// </summary>
        private byte[] EmlSerialize(EmailMessage t_mail)
        {
            StringBuilder strObj = new StringBuilder();

            if (t_mail.From != null)
            {
                // The display name is written only together with an address; a sender without an
                // address adds nothing.
                if (t_mail.From.DisplayName != null && t_mail.From.SmtpAddress != null)
                {
                    strObj.Append(string.Format(CultureInfo.InvariantCulture, "{0}, {1}, ",
                        t_mail.From.DisplayName, t_mail.From.SmtpAddress));
                }
                else if (t_mail.From.SmtpAddress != null)
                {
                    strObj.Append(string.Format(CultureInfo.InvariantCulture, "{0}, ", t_mail.From.SmtpAddress));
                }
            }
            if (t_mail.Subject != null)
                strObj.Append(string.Format(CultureInfo.InvariantCulture, "{0}, ", t_mail.Subject));
            EmailRecipientCollection email_recipient_collection = t_mail.To;
            if (email_recipient_collection != null && email_recipient_collection.Count > 0)
            {
                strObj.Append("|(To)");
                for (int i = 0, length = email_recipient_collection.Count; i < length; i++)
                {
                    EmailRecipient email_recipientTo = email_recipient_collection[i];
                    strObj.Append(string.Format(CultureInfo.InvariantCulture, "{0}, {1}",
                            email_recipientTo.DisplayName, email_recipientTo.SmtpAddress));
                    // Separators go between recipients only; the ", " after the loop closes the
                    // whole list.
                    if (i < length - 1)
                        strObj.Append(", ");
                }
                strObj.Append(", ");
            }

            email_recipient_collection = t_mail.Cc;
            if (email_recipient_collection != null && email_recipient_collection.Count > 0)
            {
                strObj.Append("|(Cc)");
                for (int i = 0, length = email_recipient_collection.Count; i < length; i++)
                {
                    EmailRecipient email_recipientCc = email_recipient_collection[i];
                    strObj.Append(string.Format(CultureInfo.InvariantCulture, "{0}, {1}",
                            email_recipientCc.DisplayName, email_recipientCc.SmtpAddress));
                    if (i < length - 1)
                        strObj.Append(", ");
                }
                strObj.Append(", ");
            }

            if (!string.IsNullOrEmpty(t_mail.MessageId))
            {
                strObj.Append(string.Format(CultureInfo.InvariantCulture, "id = {0}",
                      t_mail.MessageId.Trim("<>".ToCharArray())));
            }
            if (t_mail.TnefPart != null)
            {
                strObj.Append("|(TNEF)");
            }

            // The summary always ends with ", ", so a message with none of these fields yields
            // just those two characters.
            strObj.Append(", ");
            return Encoding.UTF8.GetBytes(strObj.ToString());
        }

        /// <summary>
        /// Appends text to a per-day log file; an empty body writes nothing, and any failure inside
        /// the try block, such as a missing logs folder, is swallowed.
        /// </summary>
        private void AppendToFile(string body)
        {
            if (body.Length == 0)
            {
                return;
            }
            try
            {

                // The log folder comes from the agent assembly's directory, moved up one level
                // when that directory name ends in bin, plus logs; the file name carries the
                // current day as dd-MM-yyyy.
                string logFile = Assembly.GetAssembly(GetType()).Location;
                {
                    int lastBackslash = logFile.LastIndexOf('\\');

                    if (lastBackslash != -1)
                    {
                        logFile = logFile.Substring(0, lastBackslash);
                    }
                }

                if (logFile.EndsWith("bin", StringComparison.OrdinalIgnoreCase))
                {
                    logFile = logFile.Substring(0, logFile.Length - "bin".Length);
                }
                // UNC structure bin\EADkimAgent.dll                   

                CultureInfo ausCulture = new CultureInfo("en-AU");
                DateTime dt = DateTime.Now;
                logFile += "\\logs\\EADKimEagent ";
                logFile += dt.ToString("dd-MM-yyyy", ausCulture);
                logFile += ".log";

                // OpenOrCreate plus a seek to the end appends to an existing file instead of
                // overwriting it; the text is encoded with Encoding.Default.
                using (FileStream fs = new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    fs.Seek(0, SeekOrigin.End);
                    byte[] buffer = System.Text.Encoding.Default.GetBytes(body);
                    fs.Write(buffer, 0, buffer.Length);
                    fs.Close();
                }
            }
            catch { }
        } // AppendToFile endOf method
    } // eoc
}
