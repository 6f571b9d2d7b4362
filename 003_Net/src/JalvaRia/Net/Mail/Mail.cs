/*
 * Models an outgoing mail message and turns it into MIME output. Most setters turn null into an
 * empty string or a new empty object. The bodies live in a lazily built BodyMimeRoot part. At
 * output time, BuildRelativeRoot copies that part and drops empty bodies. ProcessNestedRelative
 * may wrap the copy with ContentID attachments, ProcessTopHave may wrap the result with the
 * remaining attachments, and MakeRootMimePart places the message headers on top. EncodedContent
 * runs ProcessHeaders first to copy property values into the cached Headers collection; GetStream
 * and RootMimePart build the tree without that step.
 */
using System;
using System.IO;
using System.Text;

namespace JalvaRia.Net.Mail
{
	public sealed class Mail
	{
		/// <summary>
		/// Used for body text in BuildRelativeRoot and for the Subject header, and exposed by name
		/// through Charset for the address headers.
		/// </summary>
		private Encoding encoding = Encoding.UTF8;
		private string subject = string.Empty;
		private MailAddress from = new MailAddress();
		private MailAddress returnPath = new MailAddress();
		private MailAddressCollection replyTo = new MailAddressCollection();
		private MailAddress sender = new MailAddress();
		private AttachmentCollection attachments = new AttachmentCollection();
		private string htmlBody = string.Empty;
		private string textBody = string.Empty;
		private MailAddressCollection displayTo = new MailAddressCollection();
		private MailAddressCollection displayCc = new MailAddressCollection();
		private MailAddressCollection to = new MailAddressCollection();
		private MailAddressCollection cc = new MailAddressCollection();
		private MailAddressCollection bcc = new MailAddressCollection();
		/// <summary>
		/// These three parts stay null until their properties are first read; the properties create
		/// them and cache them here.
		/// </summary>
		private MimePart relativeTextBody;
		private MimePart relativeHtmlBody;
		private MimePart bodyMimeRoot;
		private string inReplyTo = string.Empty;
		private ReferenceList references = new ReferenceList();
		/// <summary>
		/// Null until Headers is first read; from then on the same collection is reused, so each
		/// ProcessHeaders call replaces values in it instead of building a new list.
		/// </summary>
		private HeaderCollection headers = null;
		private HeaderEncodingType headerEncoding;
		/// <summary>
		/// Taken when the Mail is constructed, not when it is encoded; set SentDateTime to stamp a
		/// later time.
		/// </summary>
		private DateTimeOffset sentDateTime = DateTimeOffset.Now;
		/// <summary>
		/// An empty value means no ID has been generated yet; the MessageID getter fills it on
		/// first read.
		/// </summary>
		private string messageID = string.Empty;
		/// <summary>
		/// Builds a new collection on every read, with the listed names in this order and all
		/// values empty. Headers caches one such copy. ProcessHeaders never writes X_Rcpt_To,
		/// ReturnPath or DispositionNotificationTo, so those keep whatever a caller sets through
		/// Headers.
		/// </summary>
		private HeaderCollection StandardHeaders
		{
			get
			{
				HeaderCollection headerCollection = new HeaderCollection();
				string[] names = new string[]
				{
					HeaderName.X_Sender,
					HeaderName.X_Rcpt_To,
					HeaderName.ReturnPath,
					HeaderName.Sender,
					HeaderName.ReplyTo,
					HeaderName.From,
					HeaderName.To,
					HeaderName.Cc,
					HeaderName.Bcc,
					HeaderName.Subject,
					HeaderName.Date,
					HeaderName.DispositionNotificationTo,
					HeaderName.MessageID
				};
				foreach (string name in names)
				{
					headerCollection.Add(new Header(name, string.Empty));
				}
				return headerCollection;
			}
		}
		public Encoding Encoding
		{
			get
			{
				return this.encoding;
			}
			set
			{
				this.encoding = value;
			}
		}
		public string Subject
		{
			get
			{
				return this.subject;
			}
			set
			{
				this.subject = ((value == null) ? string.Empty : value);
			}
		}
		public MailAddress From
		{
			get
			{
				return this.from;
			}
			set
			{
				this.from = ((value == null) ? new MailAddress() : value);
			}
		}
		public MailAddress ReturnPath
		{
			get
			{
				return this.returnPath;
			}
			set
			{
				this.returnPath = ((value == null) ? new MailAddress() : value);
			}
		}
		public MailAddressCollection ReplyToList
		{
			get
			{
				return this.replyTo;
			}
			set
			{
				this.replyTo = ((value == null) ? new MailAddressCollection() : value);
			}
		}
		public MailAddress Sender
		{
			get
			{
				return this.sender;
			}
			set
			{
				this.sender = ((value == null) ? new MailAddress() : value);
			}
		}
		/// <summary>
		/// Whether the attachment later lands in the related or the mixed part depends on its
		/// ContentID at build time, not on which overload added it.
		/// </summary>
		public Attachment AddAttachment(string fileName, byte[] content)
		{
			Attachment attachment = Attachment.FromFile(fileName, content);
			this.attachments.Add(attachment);
			return attachment;
		}
		public Attachment AddAttachment(string fileName)
		{
			Attachment attachment = Attachment.FromFile(fileName);
			this.attachments.Add(attachment);
			return attachment;
		}
		public AttachmentCollection Attachments
		{
			get
			{
				return this.attachments;
			}
			set
			{
				this.attachments = ((value == null) ? new AttachmentCollection() : value);
			}
		}
		public string HtmlBody
		{
			get
			{
				return this.htmlBody;
			}
			set
			{
				this.htmlBody = ((value == null) ? string.Empty : value);
				// Re-adds the HTML part only if a caller has removed it from BodyMimeRoot's
				// children, placing it right after the text part or at the front. For example,
				// children [text] gives [text, html], and [] gives [html].
				if (!this.BodyMimeRoot.Children.Contains(this.RelativeHtmlPart))
				{
					int textIndex = this.BodyMimeRoot.Children.FindIndex((MimePart p) => p == this.RelativeTextPart);
					this.BodyMimeRoot.Children.Insert((textIndex == -1) ? 0 : (textIndex + 1), this.RelativeHtmlPart);
				}
			}
		}
		public string TextBody
		{
			get
			{
				return this.textBody;
			}
			set
			{
				this.textBody = ((value == null) ? string.Empty : value);
				// The text part is put back at index 0 so it stays ahead of the HTML part.
				if (!this.BodyMimeRoot.Children.Contains(this.RelativeTextPart))
				{
					this.BodyMimeRoot.Children.Insert(0, this.RelativeTextPart);
				}
			}
		}
		public MailAddressCollection DisplayTo
		{
			get
			{
				return this.displayTo;
			}
			set
			{
				this.displayTo = ((value == null) ? new MailAddressCollection() : value);
			}
		}
		public MailAddressCollection DisplayCc
		{
			get
			{
				return this.displayCc;
			}
			set
			{
				this.displayCc = ((value == null) ? new MailAddressCollection() : value);
			}
		}
		public MailAddressCollection To
		{
			get
			{
				return this.to;
			}
			set
			{
				this.to = ((value == null) ? new MailAddressCollection() : value);
			}
		}
		public MailAddressCollection Cc
		{
			get
			{
				return this.cc;
			}
			set
			{
				this.cc = ((value == null) ? new MailAddressCollection() : value);
			}
		}
		public MailAddressCollection Bcc
		{
			get
			{
				return this.bcc;
			}
			set
			{
				this.bcc = ((value == null) ? new MailAddressCollection() : value);
			}
		}
		/// <summary>
		/// Builds a fresh tree through RootMimePart on each call; header values are whatever
		/// Headers holds at that point.
		/// </summary>
		public Stream GetStream()
		{
			return this.RootMimePart.GetStream();
		}
		private MimePart RelativeTextPart
		{
			get
			{
				MimePart mimePart = this.relativeTextBody;
				MimePart result;
				if (mimePart == null)
				{
					this.relativeTextBody = (mimePart = new MimePart());
					mimePart.ContentType = ContentType.TextPlain;
				}
				result = mimePart;
				return result;
			}
		}
		private MimePart RelativeHtmlPart
		{
			get
			{
				MimePart mimePart = this.relativeHtmlBody;
				MimePart result;
				if (mimePart == null)
				{
					this.relativeHtmlBody = (mimePart = new MimePart());
					mimePart.ContentType = ContentType.TextHtml;
				}
				result = mimePart;
				return result;
			}
		}
		/// <summary>
		/// The first read creates the part with the text child first and the HTML child second.
		/// Both stay here even when empty, because BuildRelativeRoot drops empty bodies only from
		/// its own copy.
		/// </summary>
		public MimePart BodyMimeRoot
		{
			get
			{
				MimePart mimePart = this.bodyMimeRoot;
				MimePart result;
				if (mimePart == null)
				{
					(mimePart = this.bodyMimeRoot = new MimePart()).ContentType = HeaderName.MultiPartAlternative;
					// The argument differs at each nesting level of the tree (-1, 1, 2, 3).
					this.bodyMimeRoot.Boundary = BoundaryGenerator.NewBoundary(-1);
					this.bodyMimeRoot.Children.Add(this.RelativeTextPart);
					this.bodyMimeRoot.Children.Add(this.RelativeHtmlPart);
				}
				result = mimePart;
				return result;
			}
		}
		/// <summary>
		/// Each read builds a new tree and does not run ProcessHeaders.
		/// </summary>
		public MimePart RootMimePart
		{
			get
			{
				return this.MakeRootMimePart();
			}
		}
		public string InReplyTo
		{
			get
			{
				return this.inReplyTo;
			}
			set
			{
				this.inReplyTo = ((value == null) ? string.Empty : value);
			}
		}
		public ReferenceList References
		{
			get
			{
				return this.references;
			}
		}
		public HeaderCollection Headers
		{
			get
			{
				HeaderCollection headerCollection = this.headers;
				HeaderCollection result;
				if (headerCollection == null)
				{
					this.headers = (headerCollection = this.StandardHeaders);
				}
				result = headerCollection;
				return result;
			}
		}
		public HeaderEncodingType HeaderEncoding
		{
			get
			{
				return this.headerEncoding;
			}
			set
			{
				this.headerEncoding = value;
			}
		}
		public string Charset
		{
			get
			{
				// Returns the name of the current Encoding; setting Encoding changes this value
				// too.
				return this.encoding.HeaderName;
			}
			set
			{
				// Encoding.GetEncoding throws for an unknown or null name, and the current
				// encoding is then kept.
				this.encoding = Encoding.GetEncoding(value);
			}
		}
		public DateTimeOffset SentDateTime
		{
			get
			{
				return this.sentDateTime;
			}
			set
			{
				this.sentDateTime = value;
			}
		}
		public string MessageID
		{
			get
			{
				// The ID is generated once from the From domain at the first read. Changing From
				// afterwards does not change the ID until ResetMessageID clears it.
				int length = this.messageID.Length;
				if (length == 0)
				{
					this.messageID = MessageIDGenerator.NewMessageID(this.From.Domain);
				}
				return this.messageID;
			}
			set
			{
				this.messageID = ((value == null) ? string.Empty : value);
			}
		}
		public void ResetMessageID()
		{
			// Clearing the ID makes the next MessageID read, including the one in ProcessHeaders,
			// generate a new one.
			this.messageID = string.Empty;
		}
		private void ProcessHeaders()
		{
			// Every call below replaces an existing header of the same name, so calling
			// ProcessHeaders repeatedly does not stack duplicates.
			bool replace = true;
			// The X_Sender header carries the ReturnPath address.
			this.Headers.ReplaceOrAdd(new Header(HeaderName.X_Sender, this.ReturnPath.ToWrappedAddress()), replace);
			this.Headers.ReplaceOrAdd(new Header(HeaderName.Sender, this.Sender.ToEncodedStringIgnoreEmpty(this.headerEncoding, this.Charset)), replace);
			this.Headers.ReplaceOrAdd(new Header(HeaderName.ReplyTo, this.ReplyToList.ToEncodedString(this.headerEncoding, this.Charset)), replace);
			this.Headers.ReplaceOrAdd(new Header(HeaderName.From, this.From.ToEncodedString(this.headerEncoding, this.Charset)), replace);
			// A non-empty DisplayTo wins over To for the header text. For example, To = [a, b]
			// with DisplayTo = [list] writes only "list".
			if (this.DisplayTo.Count > 0)
			{
				this.Headers.ReplaceOrAdd(new Header(HeaderName.To, this.DisplayTo.ToEncodedString(this.headerEncoding, this.Charset)), replace);
			}
			else
			{
				this.Headers.ReplaceOrAdd(new Header(HeaderName.To, this.To.ToEncodedString(this.headerEncoding, this.Charset)), replace);
			}
			if (this.DisplayCc.Count > 0)
			{
				this.Headers.ReplaceOrAdd(new Header(HeaderName.Cc, this.DisplayCc.ToEncodedString(this.headerEncoding, this.Charset)), replace);
			}
			else
			{
				this.Headers.ReplaceOrAdd(new Header(HeaderName.Cc, this.Cc.ToEncodedString(this.headerEncoding, this.Charset)), replace);
			}
			// Bcc is written as a header like To and Cc, with no display override.
			this.Headers.ReplaceOrAdd(new Header(HeaderName.Bcc, this.Bcc.ToEncodedString(this.headerEncoding, this.Charset)), replace);
			this.Headers.ReplaceOrAdd(new Header(HeaderName.Subject, HeaderEncoder.Encode(this.Subject, this.Subject.Length, 72, this.Encoding, this.headerEncoding)), replace);
			// The Date header always comes from SentDateTime, which defaults to the construction
			// time.
			this.Headers.ReplaceOrAdd(new Header(HeaderName.Date, JalvaRia.Net.Data.GMTDateTime.GetString(this.SentDateTime)), replace);
			this.Headers.ReplaceOrAdd(new Header(HeaderName.MessageID, MessageIDGenerator.WrapIfNotEmpty(this.MessageID)), replace);
			// InReplyTo and References are not among StandardHeaders, so ReplaceOrAdd finds no
			// placeholder for them.
			this.Headers.ReplaceOrAdd(new Header(HeaderName.InReplyTo, MessageIDGenerator.WrapIfNotEmpty(this.InReplyTo)), replace);
			this.Headers.ReplaceOrAdd(new Header(HeaderName.References, this.References.ToHeaderValue()), replace);
		}
		private MimePart BuildRelativeRoot()
		{
			// Builds a new container on every call, so repeated encodes do not alter
			// BodyMimeRoot's child list.
			MimePart result = new MimePart();
			result.ContentType = this.BodyMimeRoot.ContentType;
			result.Boundary = BoundaryGenerator.NewBoundary(1);
			// The child objects are shared with BodyMimeRoot; only the list is copied, so the
			// removals below leave BodyMimeRoot intact.
			result.Children.AddRange(this.BodyMimeRoot.Children);
			if (this.TextBody.Length > 0)
			{
				// The text is written into the shared part object, so the part holds the body as
				// of the latest build.
				this.RelativeTextPart.WriteText(this.TextBody, this.Encoding);
			}
			else
			{
				result.Children.Remove(this.RelativeTextPart);
			}
			if (this.HtmlBody.Length > 0)
			{
				this.RelativeHtmlPart.WriteText(this.HtmlBody, this.Encoding);
			}
			else
			{
				result.Children.Remove(this.RelativeHtmlPart);
			}
			return result;
		}
		/// <summary>
		/// Wraps the root in multipart/related only when the root is the multipart/alternative body
		/// and at least one attachment has a ContentID. In every other case the root is returned
		/// unchanged and no attachment is added here.
		/// </summary>
		private MimePart ProcessNestedRelative(MimePart root)
		{
			MimePart result;
			// The comparison ignores case. If a caller has changed BodyMimeRoot.ContentType, no
			// related wrapper is built here and every attachment goes to ProcessTopHave.
			if (string.Compare(root.ContentType, HeaderName.MultiPartAlternative, true) != 0)
			{
				result = root;
			}
			else
			{
				Attachment[] inlineAttachments = this.Attachments.FindAll((Attachment a) => a.ContentID.Length > 0);
				if (inlineAttachments.Length == 0)
				{
					result = root;
				}
				else
				{
					MimePart mimePart = new MimePart();
					mimePart.ContentType = HeaderName.MultiPartRelated;
					mimePart.Boundary = BoundaryGenerator.NewBoundary(2);
					mimePart.Children.Add(root);
					foreach (Attachment attachment in inlineAttachments)
					{
						mimePart.Children.Add(attachment.ToMimePart());
					}
					result = mimePart;
				}
			}
			return result;
		}
		/// <summary>
		/// If the root is the related wrapper, its inline attachments are already inside it, so
		/// only attachments without a ContentID are added here. Otherwise all attachments are
		/// added. For example, two inline images and one file give mixed[related[alternative, img,
		/// img], file]. With no attachments, the root is returned as is.
		/// </summary>
		private MimePart ProcessTopHave(MimePart root)
		{
			Attachment[] attachments;
			if (string.Compare(root.ContentType, HeaderName.MultiPartRelated, true) == 0)
			{
				attachments = this.Attachments.FindAll((Attachment a) => a.ContentID.Length == 0);
			}
			else
			{
				attachments = this.Attachments.ToArray();
			}
			MimePart result;
			if (attachments.Length == 0)
			{
				result = root;
			}
			else
			{
				MimePart mimePart = new MimePart();
				mimePart.ContentType = HeaderName.MultiPartMixed;
				mimePart.Boundary = BoundaryGenerator.NewBoundary(3);
				mimePart.Children.Add(root);
				foreach (Attachment attachment in attachments)
				{
					mimePart.Children.Add(attachment.ToMimePart());
				}
				result = mimePart;
			}
			return result;
		}
		private MimePart MakeRootMimePart()
		{
			MimePart part = this.ProcessTopHave(this.ProcessNestedRelative(this.BuildRelativeRoot()));
			// If RemoveNested yields null, an empty part takes its place, so the message headers
			// below still have a part to go on.
			MimePart mimePart = part.RemoveNested() ?? new MimePart();
			// Inserting at index 0 puts the message headers ahead of any headers the part already
			// has.
			mimePart.Headers.InsertRange(0, this.Headers);
			mimePart.Headers.ReplaceOrAdd(new Header(HeaderName.MimeVersion, "1.0"), true);
			return mimePart;
		}
		public byte[] EncodedContent
		{
			get
			{
				// Headers are refreshed from the properties before the tree is built, so the
				// output matches the current property values.
				this.ProcessHeaders();
				return this.MakeRootMimePart().EncodedContent;
			}
		}
		public string ToEncodedString()
		{
			// The bytes are always decoded as UTF-8, whatever the Encoding property is set to.
			return Encoding.UTF8.GetString(this.EncodedContent);
		}
	}
}
