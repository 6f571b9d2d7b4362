using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using JalvaRia.Net.Data;

namespace JalvaRia.Net.Mail
{
	/// <summary>
	/// 메일 메시지를 나타냅니다.
	/// </summary>
	public sealed class MailMessage
	{
		/// <summary>
		/// 메시지를 인코딩할 때 사용할 인코딩을 가져오거나 설정합니다.
		/// </summary>
		public Encoding Encoding { set { encoding = value; } get { return encoding; } }

		// 메시지 인코딩을 설정합니다.
		Encoding encoding = Encoding.UTF8;

		/// <summary>
		/// 메일의 제목을 가져오거나 설정합니다.
		/// </summary>
		public string Subject { set { subject = value != null ? value : string.Empty; } get { return subject; } }

		// 메일 제목을 설정합니다.
		string subject = string.Empty;

		MimePart fromText;
		MimePart fromHtml;

		/// <summary>
		/// 메일 보낸사람의 정보를 가져오거나 설정합니다.
		/// </summary>
		public MailAddress From { set { @from = value != null ? value : new MailAddress(); } get { return @from; } }

		// 메일 보낸사람의 정보를 설정합니다.
		MailAddress @from = new MailAddress();

		/// <summary>
		/// Bounce Mail 수신 받을 정보를 가져오거나 설정합니다.
		/// </summary>
		public MailAddress ReturnPath { set { returnPath = value != null ? value : new MailAddress(); } get { return returnPath; } }

		// Bounce Mail 수신 받을 정보를 설정합니다.
		MailAddress returnPath = new MailAddress();

		bool useEmptyReturnPath = false;
		
		/// <summary>
		/// Null Sender를 사용할지 여부를 가져오거나 설정합니다.
		/// </summary>
		public bool UseEmptyReturnPath
		{
			get
			{
				return useEmptyReturnPath;
			}
			set
			{
				useEmptyReturnPath = value;
			}
		}

		/// <summary>
		/// 답장 받을 사람들의 목록을 가져오거나 설정합니다.
		/// </summary>
		public MailAddressCollection ReplyToList { set { replyToList = value != null ? value : new MailAddressCollection(); } get { return replyToList; } }

		// 답장 받을 사람들의 목록을 설정합니다.
		MailAddressCollection replyToList = new MailAddressCollection();

		/// <summary>
		/// 보낸 사람를 가져오거나 설정합니다.
		/// </summary>
		public MailAddress Sender { set { sender = value != null ? value : new MailAddress(); } get { return sender; } }

		// 보낸 사람를 설정합니다.
		MailAddress sender = new MailAddress();

		/// <summary>
		/// 파일을 읽어 첨부를 추가합니다.
		/// </summary>
		/// <param name="fileName">첨부 파일의 이름을 지정합니다. 본문에 첨부된 파일은 <see cref="Attachment.ContentID"/>로 참조할 수 있습니다.</param>
		/// <param name="content">첨부 파일의 내용입니다.</param>
		/// <returns><para><paramref name="fileName"/>을 읽어 첨부를 생성해 확장한 <see cref="Attachment"/> 개체를 반환합니다.</para>파일 이름의 확장자에 따라 Content-Type을 자동으로 지정하지만 지원하는 확장자에 따라 그렇지 않은 경우가 존재합니다.</returns>
		public Attachment AddAttachment(string fileName, byte[] content)
		{
			// The attachment is appended to the current Attachments collection and also returned,
			// so the caller can set ContentID on it for inline use.
			Attachment attachment = Attachment.FromFile(fileName, content);
			this.attachments.Add(attachment);
			return attachment;
		}

		/// <summary>
		/// 파일을 읽어 첨부를 추가합니다.
		/// </summary>
		/// <param name="fileName">첨부 파일의 이름을 지정합니다. 본문에 첨부된 파일은 <see cref="Attachment.ContentID"/>로 참조할 수 있습니다.</param>
		/// <returns><paramref name="fileName"/>을 읽어 첨부를 생성해 확장한 <see cref="Attachment"/> 개체를 반환합니다.</returns>
		public Attachment AddAttachment(string fileName)
		{
			Attachment attachment = Attachment.FromFile(fileName);
			this.attachments.Add(attachment);
			return attachment;
		}

		/// <summary>
		/// 메시지에 대한 첨부 파일 모음을 가져오거나 설정합니다.
		/// </summary>
		public AttachmentCollection Attachments { set { attachments = value != null ? value : new AttachmentCollection(); } get { return attachments; } }

		// 메시지가 가지고 있는 첨부 파일의 모음을 설정합니다.
		AttachmentCollection attachments = new AttachmentCollection();

		/// <summary>
		/// HTML 형식의 본문을 가져오거나 설정합니다.
		/// </summary>
		public string HtmlBody
		{
			set
			{
				htmlBody = value != null ? value : string.Empty;

				// Puts the HTML part back if it was removed from BodyMimeRoot. It is placed right
				// after the text part when one exists, otherwise first, so plain text keeps coming
				// before HTML in the alternative.
				if (!BodyMimeRoot.Children.Contains(this.htmlMimePart))
				{
					int existing = BodyMimeRoot.Children.FindIndex(delegate(MimePart a) { return a == this.textMimePart; });
					BodyMimeRoot.Children.Insert(existing == -1 ? 0 : existing + 1, this.htmlMimePart);
				}
			}
			get
			{
				return htmlBody;
			}
		}

		// HTML 형식의 본문을 설정합니다.
		string htmlBody = string.Empty;

		string textBody = string.Empty;

		/// <summary>
		/// 일반 텍스트 형식의 본문을 가져오거나 설정합니다.
		/// </summary>
		public string TextBody
		{
			set
			{
				textBody = value != null ? value : string.Empty;

				// Puts the text part back at the front if it was removed, keeping it ahead of the
				// HTML part.
				if (!BodyMimeRoot.Children.Contains(this.textMimePart))
					BodyMimeRoot.Children.Insert(0, this.textMimePart);
			}
			get
			{
				return textBody;
			}
		}

		/// <summary>
		/// 메일의 수신자로 표시해야할 수신인의 정보 모음을 가져오거나 설정합니다.
		/// </summary>
		public MailAddressCollection DisplayTo { set { displayTo = value != null ? value : new MailAddressCollection(); } get { return displayTo; } }

		// 메일의 수신자로 표시해야할 수신인의 정보 모음을 설정합니다.
		MailAddressCollection displayTo = new MailAddressCollection();

		/// <summary>
		/// 메일의 수신 참조로 표시해야할 수신인의 정보 모음을 가져오거나 설정합니다.
		/// </summary>
		public MailAddressCollection DisplayCc { set { displayCc = value != null ? value : new MailAddressCollection(); } get { return displayCc; } }

		// 메일의 수신 참조로 표시해야할 수신인의 정보 모음을 설정합니다.
		MailAddressCollection displayCc = new MailAddressCollection();

		/// <summary>
		/// 메일의 수신자를 가져오거나 설정합니다.
		/// </summary>
		public MailAddressCollection ToRecipients { set { toRecipients = value != null ? value : new MailAddressCollection(); } get { return toRecipients; } }

		// 메일의 수신자 정보를 설정합니다.
		MailAddressCollection toRecipients = new MailAddressCollection();

		/// <summary>
		/// 메일의 수신 참조 정보를 가져오거나 설정합니다.
		/// </summary>
		public MailAddressCollection Cc { set { cc = value != null ? value : new MailAddressCollection(); } get { return cc; } }

		// 메일의 수신 참조 정보를 설정합니다.
		MailAddressCollection cc = new MailAddressCollection();

		/// <summary>
		/// 메일의 숨은 참조 정보를 가져오거나 설정합니다.
		/// </summary>
		public MailAddressCollection Bcc { set { bcc = value != null ? value : new MailAddressCollection(); } get { return bcc; } }

		// 메일의 숨은 참조 정보를 설정합니다.
		MailAddressCollection bcc = new MailAddressCollection();
        
        /// <summary>
        /// Builds a new collection on every read, so adding to it does not change ToRecipients, Cc
        /// or Bcc.
        /// </summary>
        public MailAddressCollection AllRecipients { get { return new MailAddressCollection() { ToRecipients, Cc, Bcc }; } }

        
        public Stream GetStream()
        {
            // Encodes the whole message again each time it is called, because EncodedContent
            // rebuilds it.
            return new MemoryStream(EncodedContent);
        }

		MimePart textMimePart
		{
			get
			{
				// Lazily created and reused, so BodyMimeRoot and BuildBody refer to the same
				// instance and Contains and Remove checks match by reference.
				if (fromText == null)
				{
                    fromText = new MimePart();
					fromText.ContentType = "text/plain";
				}

				return fromText;
			}
		}
        
        MimePart htmlMimePart
		{
			get
			{
				if (fromHtml == null)
				{
					fromHtml = new MimePart();
					fromHtml.ContentType = "text/html";
				}

				return fromHtml;
			}
		}

		/// <summary>
		/// 메시지 본문의 MIME 최상단 파트를 가져옵니다.
		/// </summary>
		public MimePart BodyMimeRoot
		{
			get
			{
				// Created on first use with both text and HTML children already in place. Because
				// of this, a body setter's re-insert only matters after a caller has removed one
				// of them.
				if (bodyMimeRoot == null)
				{
					bodyMimeRoot = new MimePart();
					bodyMimeRoot.ContentType = HeaderName.MultiPartAlternative;
					bodyMimeRoot.Boundary = BoundaryGenerator.NewBoundary(-1);
					bodyMimeRoot.Children.Add(textMimePart);
                    bodyMimeRoot.Children.Add(htmlMimePart);
                }

				return bodyMimeRoot;
			}
		}

		MimePart bodyMimeRoot;

		/// <summary>
		/// 본문만 인코딩할 때 사용할 MIME 최상단 파트를 가져옵니다.
		/// </summary>
		public MimePart RootMimePart { get { return GetRootMimePart(); } }

		/// <summary>
		/// 원본 메시지의 메시지 ID 정보를 가져오거나 설정합니다.
		/// </summary>
		public string InReplyTo { set { inReplyTo = value != null ? value : string.Empty; } get { return inReplyTo; } }

		// 원본 메시지의 메시지 ID 정보를 설정합니다.
		string inReplyTo = string.Empty;

		/// <summary>
		/// 메일의 Reference 정보를 가져옵니다.
		/// </summary>
		public ReferenceList References { get { return references; } }

		// 메일의 Reference 정보를 설정합니다.
		ReferenceList references = new ReferenceList();

		HeaderCollection bulitHeaders
		{
			get
			{
				HeaderCollection headers = new HeaderCollection();

				// The fixed list sets the initial header order. Later ReplaceOrAdd calls fill
				// these slots in place, while In-Reply-To and References are added after them.
				string[] names = new string[] {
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
					headers.Add(new Header(name, String.Empty));

				return headers;
			}
		}

		// 헤더 컬렉션의 기본값을 설정합니다.
		HeaderCollection headers;

		/// <summary>
		/// 메시지 헤더의 컬렉션을 가져옵니다.
		/// </summary>
		public HeaderCollection Headers { get { return headers != null ? headers : headers = bulitHeaders; } }

		/// <summary>
		/// 메시지 헤더의 인코딩 종류를 가져오거나 설정합니다.
		/// </summary>
		public HeaderEncodingType HeaderEncoding { set { headerEncoding = value; } get { return headerEncoding; } }

		// 메시지 헤더의 인코딩 종류를 설정합니다.
		HeaderEncodingType headerEncoding;

		// 기본 인코딩 문자셋을 반환합니다.
		public string Charset { set { encoding = System.Text.Encoding.GetEncoding(value); } get { return encoding.HeaderName; } }

		/// <summary>
		/// 메시지를 보낸 시간을 가져오거나 설정합니다.
		/// </summary>
        public DateTimeOffset SentDateTime { set { dateTime = value; } get { return dateTime; } }

		// 메시지를 보낸 시간을 설정합니다.
        DateTimeOffset dateTime = DateTimeOffset.Now;

		/// <summary>
		/// 메시지에 대한 메시지 ID를 가져오거나 설정합니다.
		/// </summary>
		public string MessageID { set { messageID = value != null ? value : String.Empty; } get { return messageID.Length == 0 ? messageID = MessageIDGenerator.NewMessageID(this.From.Domain) : messageID; } }

		// 메시지 ID를 설정합니다.
		string messageID = string.Empty;

		/// <summary>
		/// 설정한 메시지 ID를 재설정합니다.
		/// </summary>
		public void ResetMessageID()
		{
			messageID = string.Empty;
		}

		// 메일 헤더의 값들을 생성합니다.
		void BuildHeaders()
		{
			Headers.ReplaceOrAdd(new Header(HeaderName.ReturnPath, ReturnPath.ToWrappedAddress()), true);

			Headers.ReplaceOrAdd(new Header(HeaderName.Sender, Sender.ToEncodedStringIgnoreEmpty(headerEncoding, Charset)), true);
			Headers.ReplaceOrAdd(new Header(HeaderName.ReplyTo, ReplyToList.ToEncodedString(headerEncoding, Charset)), true);

			Headers.ReplaceOrAdd(new Header(HeaderName.From, From.ToEncodedString(headerEncoding, Charset)), true);

			// A non-empty DisplayTo takes priority over ToRecipients for the visible To header,
			// and the same holds for DisplayCc over Cc below. ToRecipients and Cc still feed
			// AllRecipients.
			if(DisplayTo.Count > 0)
				Headers.ReplaceOrAdd(new Header(HeaderName.To, DisplayTo.ToEncodedString(headerEncoding, Charset)), true);
			else
				Headers.ReplaceOrAdd(new Header(HeaderName.To, ToRecipients.ToEncodedString(headerEncoding, Charset)), true);

			if(DisplayCc.Count > 0)
				Headers.ReplaceOrAdd(new Header(HeaderName.Cc, DisplayCc.ToEncodedString(headerEncoding, Charset)), true);
			else
				Headers.ReplaceOrAdd(new Header(HeaderName.Cc, Cc.ToEncodedString(headerEncoding, Charset)), true);

			Headers.ReplaceOrAdd(new Header(HeaderName.Bcc, Bcc.ToEncodedString(headerEncoding, Charset)), true);

			// The subject is encoded with a line width of 72, using the body Encoding and the
			// HeaderEncoding type.
			Headers.ReplaceOrAdd(new Header(HeaderName.Subject, HeaderEncoder.Encode(Subject, Subject.Length, 72, Encoding, headerEncoding)), true);
            Headers.ReplaceOrAdd(new Header(HeaderName.Date, GMTDateTime.GetString(SentDateTime)), true);            
            // Reading MessageID creates one from From.Domain when it is empty, so each build keeps
            // the same ID until ResetMessageID clears it.
            Headers.ReplaceOrAdd(new Header(HeaderName.MessageID, MessageIDGenerator.WrapIfNotEmpty(MessageID)), true);

            Headers.ReplaceOrAdd(new Header(HeaderName.InReplyTo, MessageIDGenerator.WrapIfNotEmpty(InReplyTo)), true);
			Headers.ReplaceOrAdd(new Header(HeaderName.References, References.ToHeaderValue()), true);
		}
        
        // 본문을 조립합니다.
        MimePart BuildBody()
        {
            MimePart mimePart = new MimePart();

            mimePart.ContentType = BodyMimeRoot.ContentType;
            mimePart.Boundary = BoundaryGenerator.NewBoundary(1);

            // Copies the children into a fresh part so that removing an empty body below leaves
            // BodyMimeRoot untouched. Each message build can therefore decide again which bodies
            // to include.
            mimePart.Children.AddRange(BodyMimeRoot.Children);

            // An empty body is dropped rather than written, so a message with only TextBody set
            // carries a single text/plain child.
            if (TextBody.Length > 0)
                textMimePart.WriteText(TextBody, Encoding);
            else
                mimePart.Children.Remove(textMimePart);

            if (HtmlBody.Length > 0)
                htmlMimePart.WriteText(HtmlBody, Encoding);
            else
                mimePart.Children.Remove(htmlMimePart);

            return mimePart;
        }        

		// 임베딩 첨부가 있을 경우, 그에 대한 처리를 추가합니다.
		MimePart BuildEmbeddingProperty(MimePart mimePart)
		{
			// Returns mimePart unchanged unless it is the multipart/alternative body that BuildBody
			// makes; attachments with a ContentID are then wrapped with it in multipart/related.
			if(String.Compare(mimePart.ContentType, HeaderName.MultiPartAlternative, true) != 0)
				return mimePart;

			Attachment[] emb = Attachments.FindAll(delegate(Attachment a) { return a.ContentID.Length > 0; });

			if (emb.Length == 0)
				return mimePart;

			MimePart compositedPart = new MimePart();
			compositedPart.ContentType = HeaderName.MultiPartRelated;
			compositedPart.Boundary = BoundaryGenerator.NewBoundary(2);
			compositedPart.Children.Add(mimePart);
			
			foreach(Attachment attachment in emb)
				compositedPart.Children.Add(attachment.ToMimePart());

			return compositedPart;
		}

		// 첨부가 있을 경우, 그에 대한 처리를 추가합니다.
		MimePart BuildAttachmentProperty(MimePart mimePart)
		{
			Attachment[] att;

			// When the part is already multipart/related, the ContentID attachments have been
			// placed inside it, so only those without a ContentID are added here. Otherwise every
			// attachment, embedded or not, goes into multipart/mixed.
			if(string.Compare(mimePart.ContentType, HeaderName.MultiPartRelated, true) == 0)
				att = Attachments.FindAll(delegate(Attachment a) { return a.ContentID.Length == 0; });
			else
				att = Attachments.ToArray();
				
			if (att.Length == 0)
				return mimePart;

			MimePart compositedPart = new MimePart();
			compositedPart.ContentType = HeaderName.MultiPartMixed;
			compositedPart.Boundary = BoundaryGenerator.NewBoundary(3);
			compositedPart.Children.Add(mimePart);

			foreach (Attachment attachment in att)
				compositedPart.Children.Add(attachment.ToMimePart());

			return compositedPart;
		}

		// 본문만 인코딩 할 때 필요한 최상단 파트를 조립합니다.
		MimePart GetRootMimePart()
		{
			// The order sets the nesting, from the inside out: the alternative bodies, then the
			// related wrapper, then the mixed wrapper. Each step receives the previous result as
			// its first child.
			MimePart mime = BuildBody();
			mime = BuildEmbeddingProperty(mime);
			mime = BuildAttachmentProperty(mime);
			mime = mime.RemoveNested();
			// Falls back to an empty part when RemoveNested returns null, so EncodedContent can
			// still insert headers.
			return mime == null ? new MimePart() : mime;
		}

		/// <summary>
		/// 메시지의 인코딩 된 내용을 바이트 배열로 가져옵니다.
		/// </summary>
		public byte[] EncodedContent
		{
			get
			{
				// Headers are rebuilt on every read, so a property changed after an earlier
				// encoding shows up in the next output. ReplaceOrAdd with true overwrites the
				// values left by the previous call instead of duplicating them.
				BuildHeaders();

				MimePart mime = GetRootMimePart();

				// The message headers go in front of the root part's own Content-Type and boundary
				// headers. MIME-Version is then replaced or appended after them.
				mime.Headers.InsertRange(0, Headers);
				mime.Headers.ReplaceOrAdd(new Header(HeaderName.MimeVersion, "1.0"), true);

				return mime.EncodedContent;
			}
		}

		/// <summary>
		/// 인코딩 된 메시지의 내용 문자열을 가져옵니다.
		/// </summary>
		public string ToEncodedString()
		{
			// The bytes are always decoded as UTF-8, whatever Encoding is set to.
			return System.Text.Encoding.UTF8.GetString(EncodedContent);
		}
	}
}
