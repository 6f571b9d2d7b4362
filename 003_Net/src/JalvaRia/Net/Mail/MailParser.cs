using System;
using System.Collections.Generic;
using JalvaRia.Net.Data;
using System.Text;
using System.Linq;
using System.IO;

namespace JalvaRia.Net.Mail
{

    /// <summary>
    /// MailParser
    /// EncodingForParse은 HTML이나 텍스트파트가 ANSI로 인코딩 된 경우 설정한 Encoding으로 파싱합니다.
    /// </summary>
    public sealed class MailParser
    {
        /// <summary>
        ///     <para>Gets or sets the encoding used to parse the message.</para>
        ///     <para>파싱에 사용할 인코딩입니다.</para>
        /// </summary>
        public Encoding EncodingForParse
        {
            get
            {
                return encodingForParse;
            }
            set
            {
                encodingForParse = value;
            }
        }

        #region >>>> Local Properties ... About Header Properties <<<< 

        /// <summary>
        ///     <para>Gets result headers of parse.</para>
        ///     <para>파싱에 대해 검증한 결과 값을 가져옵니다.</para>
        /// </summary>
        public HeaderCollection Headers 
        {
            get
            {
                if (headers == null)
                {
                    headers = new HeaderCollection();
                }
                return headers;
            }
        }
        /// <summary>
        ///     <para>The order of all received timestamps (read only).</para>
        ///     <para>모든 수신 타임스탬프 순서입니다 (읽기 전용).</para>
        /// </summary>
        public ReceivedTimeStamp[] TimeStamps
        {
            get
            {
                if (timeStamps == null)
                {
                    Header[] list = Headers.FindAll(a => string.Compare(a.Name, HeaderName.Received, true) == 0);
                    timeStamps = new ReceivedTimeStamp[list.Length];
                    for (int i = 0; i < list.Length; i++)
                    {
                        timeStamps[i] = new ReceivedTimeStamp(list[i].Value);
                    }
                }

                return timeStamps;
            }
        }
        /// <summary>
        ///     <para>Gets Message ID.</para>
        ///     <para>Message ID를 가져옵니다.</para>
        /// </summary>
        public string MessageID 
        {
            get 
            {
                if (messageId == null)
                {
                    Header h = Headers.Find(a => string.Compare(a.Name, HeaderName.MessageID, true) == 0);
                    // With no Message-ID header a new ID is generated from the From domain and
                    // cached, so repeated reads return the same ID until Load or Clear.
                    messageId = h != null ? h.Value.Trim(new[] { '<', '>' }) : MessageIDGenerator.NewMessageID(From.Domain);
                }
                return messageId;
            }
            set 
            {
                messageId = value;
            }
        }
        /// <summary>
        ///     <para>Gets Message Subject.</para>
        ///     <para>메일 제목을 가져옵니다.</para>
        /// </summary>
        public string Subject 
        {   
            get 
            {
                if (subject == null)
                {
                    Header h = Headers.Find(a => string.Compare(a.Name, HeaderName.Subject, true) == 0);
                    subject = h != null ? h.Value : string.Empty;
                    // Encoded words are decoded with EncodingForParse, which Load sets from the
                    // message charset.
                    subject = HeaderEncoder.Decode(subject, EncodingForParse);
                }
                return subject;
            }
            set 
            { 
                subject = value;
            }
        }
        /// <summary>
        ///     <para>Gets From.</para>
        ///     <para>보낸 사람</para>
        /// </summary>
        public MailAddress From 
        {
            get 
            {
                if (from == null)
                {
                    Header h = Headers.Find(a => string.Compare(a.Name, HeaderName.From, true) == 0);
                    from = h != null ? new MailAddress(h.Value) : new MailAddress();
                }
                return from;
            }
            set 
            {
                from = value;
            }
        }
        /// <summary>
        ///     <para>Gets Return Path.</para>
        ///     <para>보낸 사람 / 리턴패스</para>
        /// </summary>
        public MailAddress ReturnPath 
        {
            get 
            {
                if (returnPath == null)
                {
                    Header h = Headers.Find(a => string.Compare(a.Name, HeaderName.ReturnPath, true) == 0);
                    returnPath = h != null ? new MailAddress(h.Value) : new MailAddress();
                }
                return returnPath;
            }
            set 
            {
                returnPath = value;
            }
        }
        /// <summary>
        ///     <para>Gets a first ReplyTo recipient in Reply-To header fields.</para>
        ///     <para>답장 받을 사람들 중 첫번째 사람을 가져옵니다.</para>
        /// </summary>
        public MailAddress ReplyTo
        {
            // If ReplyTo empty, will return 'From' ...
            get
            {
                // An empty Reply-To falls back to From, so the getter never returns the "no
                // reply-to" state, even when a null is set.
                if (ReplyToList.Count > 0)
                    return ReplyToList[0];
                return From;
            }
            set
            {
                // The collection is cleared in place, so a reference to ReplyToList held by a
                // caller sees the change.
                ReplyToList.Clear();

                if (value != null)
                    ReplyToList.Add(value);
            }
        }
        /// <summary>
        ///     <para>Gets ReplyTo recipients in Reply-To header fields.</para>
        ///     <para>답장 받을 사람들을 가져옵니다.</para>
        /// </summary>
        public MailAddressCollection ReplyToList 
        {
            get 
            {
                if (replyToList == null)
                {
                    Header[] list = Headers.FindAll(a => string.Compare(a.Name, HeaderName.ReplyTo, true) == 0);

                    replyToList = new MailAddressCollection();
                    for (int i = 0; i < list.Length; i++)
                    {
                        // Each Reply-To header may hold several addresses; all headers are merged
                        // into one list in header order.
                        replyToList.Add(new MailAddressCollection(list[i].Value));
                    }
                }
                return replyToList;
            }
            set 
            {
                replyToList = value;
            }
        }
        /// <summary>
        ///     <para>Gets Sender.</para>
        ///     <para>보낸 사람</para>
        /// </summary>
        public MailAddress Sender 
        {
            get 
            {
                if (sender == null)
                {
                    Header h = Headers.Find(a => string.Compare(a.Name, HeaderName.Sender, true) == 0);
                    sender = h != null ? new MailAddress(h.Value) : new MailAddress();
                }
                return sender;
            }
            set 
            {
                sender = value;
            }
        }
        /// <summary>
        ///     <para>Gets In-Reply-To information (The Message-IDs of the messages being replied to).</para>
        /// </summary>
        /// <remarks>(답장하는 이메일의 Message-ID와 연관 된 문제).</remarks>
        public string InReplyTo 
        {
            get 
            {
                if (inReplyTo == null)
                {
                    Header h = Headers.Find(a => string.Compare(a.Name, HeaderName.InReplyTo, true) == 0);
                    inReplyTo = h != null ? h.Value.Trim(new[] { '<', '>' }) : string.Empty;
                }
                return inReplyTo;
            }
            set 
            {
                inReplyTo = value;
            }
        }
        /// <summary>
        ///     <para>Gets Conversation history (Message-ID of original message in the thread).</para>
        /// </summary>
        /// <remarks>(스레드 원본 메시지의 Message ID)</remarks>
        public List<string> References 
        {
            get 
            {
                if (references == null)
                {
                    references = new List<string>();
                    Header h = Headers.Find(a => string.Compare(a.Name, HeaderName.References, true) == 0);
                    if (h != null)
                    {
                        // Message IDs are split on spaces, tabs and line breaks, so a folded
                        // header gives one entry per ID.
                        string[] split = h.Value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < split.Length; i++)
                        {
                            // Trim strips brackets at both ends only, e.g. "<a@b>" becomes "a@b".
                            references.Add(split[i].Trim(new[] { '<', '>' }));
                        }
                    }
                }
                return references;
            }
            set 
            {
                references = value;
            }
        }
        /// <summary>
        ///     <para>Gets Date which the message is sent.</para>
        ///     <para>이메일을 보낸 시간</para>
        /// </summary>
        public DateTimeOffset? SentDateTime 
        {
            get 
            {
                if (!sentDateTimeLoaded)
                {
                    // The flag is set before parsing, so a missing or unparsable Date is not
                    // re-parsed on every read and stays null.
                    sentDateTimeLoaded = true;
                    Header h = Headers.Find(a => string.Compare(a.Name, HeaderName.Date, true) == 0);
                    if (h != null && GMTDateTime.TryParse(h.Value, out DateTimeOffset dt))
                    {
                        sentDateTime = dt;
                    }
                }

                return sentDateTime;
            }
            set
            {
                sentDateTimeLoaded = true;
                sentDateTime = value;
            }
        }
        /// <summary>
        ///     <para>Gets Date which the message is received.</para>
        ///     <para>이메일을 받은 시간</para>
        /// </summary>
        public DateTimeOffset? ReceivedDateTime 
        {
            get 
            {
                if (!receivedDateTimeLoaded)
                {
                    // With no parsable header, the field keeps its current value:
                    // DateTimeOffset.Now from construction, or null after UnloadLogicalProperties.
                    receivedDateTimeLoaded = true;
                    Header h = Headers.Find(a => string.Compare(a.Name, HeaderName.Received_Date, true) == 0);
                    if (h != null && GMTDateTime.TryParse(h.Value, out DateTimeOffset dt))
                    {
                        receivedDateTime = dt;
                    }
                }

                return receivedDateTime;
            }
        }
        /// <summary>
        ///     <para>Gets To recipients.</para>
        ///     <para>수신인들</para>
        /// </summary>
        public MailAddressCollection To 
        {
            get 
            {
                if (to == null)
                {
                    Header[] list = Headers.FindAll(a => string.Compare(a.Name, HeaderName.To, true) == 0);

                    to = new MailAddressCollection();
                    for (int i = 0; i < list.Length; i++)
                    {
                        to.Add(new MailAddressCollection(list[i].Value));
                    }
                }
                return to;
            }
            set 
            {
                to = value;
            }
        }
        /// <summary>
        ///     <para>Gets Cc recipients.</para>
        ///     <para>참조인들</para>
        /// </summary>
        public MailAddressCollection Cc 
        {
            get
            {
                if (cc == null)
                {
                    Header[] list = Headers.FindAll(a => string.Compare(a.Name, HeaderName.Cc, true) == 0);

                    cc = new MailAddressCollection();
                    for (int i = 0; i < list.Length; i++)
                    {
                        cc.Add(new MailAddressCollection(list[i].Value));
                    }
                }
                return cc;
            }
            set 
            { 
                cc =  value;
            }
        }
        /// <summary>
        ///     <para>Gets Bcc recipients.</para>
        ///     <para>숨은참조인들</para>
        /// </summary>
        public MailAddressCollection Bcc 
        {
            get 
            {
                if (bcc == null)
                {
                    Header[] list = Headers.FindAll(a => string.Compare(a.Name, HeaderName.Bcc, true) == 0);

                    bcc = new MailAddressCollection();
                    for (int i = 0; i < list.Length; i++)
                    {
                        bcc.Add(new MailAddressCollection(list[i].Value));
                    }
                }
                return bcc;
            }
            set 
            {
                bcc = value;
            }
        }

        #endregion

        #region >>>> Local Properties ... About Body Properties <<<< 

        /// <summary>
        /// Gets or sets decoded HTML body.
        /// </summary>
        public string HtmlBody 
        {
            get 
            {
                return BodyBuilder.Html;
            }
            set 
            {
                BodyBuilder.Html = value == null ? string.Empty : value;
            }
        }
        /// <summary>
        /// Gets or sets decoded TEXT body.
        /// </summary>
        public string TextBody 
        {
            get 
            {
                return BodyBuilder.PlainText;
            }
            set 
            {
                BodyBuilder.PlainText = value == null ? string.Empty : value;
            }
        }

        #endregion

        #region >>>> Local Methods ... About Get Encoding By Content-Type <<<< 

        /// <summary>
        ///     <para>Gets Encoding Inforamtion that separated by Content-Type Charset.</para>
        ///     <para>이메일에 지정된 Charset으로 인코딩 정보를 가져옵니다.</para>
        /// </summary>
        /// <returns></returns>
        private Encoding GetCharsetEncoding()
        {
            Header h = Headers.Find(a => string.Compare(a.Name, HeaderName.ContentType, true) == 0);
            string c = h != null ? HeaderEncoder.DetectCharset(h.Value) : string.Empty;
            Encoding encoding = Encoding.UTF8;
            if (c.Length > 0)
            {
                try
                {
                    // An unknown charset name throws; it is swallowed so UTF-8 stays the result.
                    encoding = Encoding.GetEncoding(c);
                }
                catch
                { }
            }
            return encoding;
        }

        #endregion

        #region >>>> Local Properties ... MIME Structure Properties & Method <<<< 

        /// <summary>
        /// BodyBuilder
        /// </summary>
        private MimeBodyBuilder BodyBuilder
        {
            get
            {
                if (bodyBuilder == null)
                {
                    // Built lazily with the encoding in force at first use; changing
                    // EncodingForParse afterwards does not affect it until the next Load or Clear.
                    bodyBuilder = new MimeBodyBuilder(rootMimePart, EncodingForParse);
                }
                return bodyBuilder;
            }
        }
        /// <summary>
        /// RootMimePart
        /// </summary>
        public MimePart RootMimePart 
        { 
            get 
            { 
                return rootMimePart; 
            } 
        }
        /// <summary>
        /// Attachments
        /// </summary>
        public AttachmentCollection Attachments 
        {
            get
            {
                if (attachments == null)
                {
                    attachments = new AttachmentCollection();
                    foreach (MimePart part in BodyBuilder.Attachments)
                    {
                        attachments.Add(part.ToAttachment());
                    }

                    // Subscribed only after the initial fill, so adding the parsed attachments
                    // does not trigger Updated.
                    attachments.Changed += Updated;
                }
                return attachments;
            }
        }

        /// <summary>
        /// Attachment Updated
        /// </summary>
        private void Updated(object s, EventArgs e)
        {
            // A pass that adds any new attachment returns before removal, so one change event
            // either adds or removes, never both.
            bool added = false;
            foreach (Attachment a in attachments)
            {
                MimePart mp = a.ToMimePart();
                if (BodyBuilder.Attachments.DepthContains(mp) == false)
                {
                    BodyBuilder.Attachments.Add(mp);
                    BodyBuilder.IsModified = true;
                    added = true;
                }
            }
            
            if (added)
            {
                return;
            }

            MimePart[] mps = BodyBuilder.Attachments.ToArrayWithChildren();
            for (int i = 0; i < mps.Length; i++)
            {
                MimePart mp = mps[i];
                // Parts no longer in the collection are removed from the builder's list and from
                // anywhere in the MIME tree.
                if (attachments.ContainsMimePart(mp) == false)
                {
                    BodyBuilder.Attachments.Remove(mp);
                    BodyBuilder.IsModified = true;
                    RootMimePart.Children.DepthRemove(mp);
                }
            }
        }

        #endregion

        #region >>>> Local Methods ... About Clear & Create <<<<

        /// <summary>
        /// Unload values and internal objects
        /// </summary>
        private void UnloadLogicalProperties()
        {
            // Everything cached is reset, including headers, so the next read of each property
            // reparses from the current source.
            attachments = null;
            bcc = null;
            bodyBuilder = null;
            cc = null;
            from = null;
            headers = null;
            inReplyTo = null;
            messageId = null;
            receivedDateTime = null;
            // With the flag false the next read re-parses the header; the null above is the result
            // when the header is absent.
            receivedDateTimeLoaded = false;
            references = null;
            replyToList = null;
            returnPath = null;
            sender = null;
            sentDateTime = null;
            sentDateTimeLoaded = false;
            subject = null;
            timeStamps = null;
            to = null;
        }
        /// <summary>
        /// Create new MimeTree
        /// </summary>
        private void CreateNewMimeTree()
        {
            rootMimePart = new MimePart(new BytesReader());
        }
        /// <summary>
        ///     <para>Clear all received values.</para>
        ///     <para>파일로 읽어들인 값들을 초기화 합니다.</para>
        /// </summary>
        public void Clear()
        {
            UnloadLogicalProperties();
            CreateNewMimeTree();
        }

        #endregion

        #region >>>> Local Methods ... About LOAD <<<< 

        /// <summary>
        ///     <para>Read from data.</para>
        /// </summary>
        /// <param name="input">할당 된 이메일 스트림 소스.</param>
        public void Load(Byte[] input)
        {
            // Clear drops every cached property, so a value read before Load is re-read from the
            // new message, not kept.
            Clear();
            BytesReader reader = input;
            rootMimePart = new MimePart(reader);
            // Headers is copied before the root part's header list is pruned on the next line, so
            // every parsed header stays readable through the properties.
            Headers.AddRange(rootMimePart.Headers);
            // The charset from the top-level Content-Type overrides any EncodingForParse set
            // before Load; an unknown or missing charset falls back to UTF-8.
            EncodingForParse = GetCharsetEncoding();
            // Only MIME-Version and the Content- headers stay on the root part, which needs its
            // Content-Type to find its parts; the rest now live in Headers, so the root part's
            // headers are not written twice when the message is rebuilt.
            rootMimePart.Headers.RemoveAll(MovesOffRootPart);
        }

        /// <summary>
        /// True for a header that lives in Headers rather than on the root part: every header but
        /// MIME-Version and the Content- headers.
        /// </summary>
        private static bool MovesOffRootPart(Header header)
        {
            return string.Compare(header.Name, 0, HeaderName.MimeVersion, 0, HeaderName.MimeVersion.Length, true) != 0
                && string.Compare(header.Name, 0, "Content-", 0, "Content-".Length, true) != 0;
        }
        /// <summary>
        ///     <para>Load message file.</para>
        ///     <para>파일에서 이메일을 읽어 옵니다.</para>
        /// </summary>
        /// <param name="fileName">파일 경로 및 이름</param>
        /// <param name="loadHeaderOnly">true:헤더만 읽어 옵니다, false:헤더와 내용을 모두 읽어옵니다</param>
        /// <exception cref="ArgumentNullException">인수의 하나가 Null인 경우에 발생합니다.</exception>
        /// <exception cref="FileNotFoundException">지정한 소스 파일이 없을 때 발생합니다.</exception>
        public bool Load(string fileName, bool loadHeaderOnly = false)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return Load(fs, loadHeaderOnly);
            }
        }
        /// <summary>
        ///     <para>Load message source.</para>
        ///     <para>메일 소스를 읽어 옵니다.</para>
        /// </summary>
        /// <param name="input">스트림</param>
        /// <param name="loadHeaderOnly">true:헤더만 읽어 옵니다, false:헤더와 내용을 모두 읽어옵니다</param>
        /// <exception cref="ArgumentNullException">인수의 하나가 Null인 경우에 발생합니다.</exception>
        public bool Load(Stream input, bool loadHeaderOnly = false)
        {
            StreamBufferReader helper = new StreamBufferReader();
            bool complete = helper.ReadFromStream(input, loadHeaderOnly);
            Load(helper.Bytes);
            // False means the stream ended before a complete message (or only headers were asked
            // for); the partial bytes are still loaded.
            return complete;
        }

        #endregion

        #region >>>> Local Methods ... About SAVE <<<<

        /// <summary>
        ///     <para>Save message file.</para>
        ///     <para>이메일 파일을 저장합니다.</para>
        /// </summary>
        /// <param name="fileName">파일 경로 및 이름</param>
        /// <param name="overwrite">true:이미 파일이 존재하는 경우 덮어씁니다, false:덮어쓰기 하지 않습니다</param>
        /// <exception cref="ArgumentNullException">인수의 하나가 Null인 경우에 발생합니다.</exception>
        /// <exception cref="ArgumentException">인수가 빈 문자열이거나("") 공백입니다.</exception>
        public void SaveAs(string fileName, bool overwrite)
        {
            // Writes the raw source bytes as they are; edits to properties are not included unless
            // an Update method ran first.
            FileWriter.WriteFile(fileName, overwrite, RootMimePart.source.Source.PeekToEnd(), 0, 0);
        }
        /// <summary>
        ///     <para>Gets message of the datasource bytes(read only).</para>
        ///     <para>(읽기 전용) 이메일 전체 출처 바이트를 가져옵니다.</para>
        /// </summary>
        public byte[] DataSource
        {
            get
            {
                if (RootMimePart.source != null 
                 && RootMimePart.source.Source != null)
                {
                    return RootMimePart.source.Source.PeekToEnd();
                }
                
                return new byte[0];
            }
        }
        /// <summary>
        ///     <para>(읽기 전용) 이메일 본문 소스 바이트를 가져옵니다.</para>
        ///     <para>Gets message of the body datasource bytes(read only).</para>
        /// </summary>
        public byte[] BodyDataSource
        {
            get
            {
                if (RootMimePart.source != null
                 && RootMimePart.source.Body != null)
                {
                    return RootMimePart.source.Body.PeekToEnd();
                }
                
                return new byte[0];
            }
        }
        /// <summary>
        ///     <para>Update Email Header to Datasource.</para>
        ///     <para>Datasource에 설정한 이메일헤더를 업데이트 합니다.</para>
        /// </summary>
        private void SetHeadersDirectly()
        {
            // The true flag is passed to every ReplaceOrAdd here, each given an empty value when
            // the property is empty.
            Headers.ReplaceOrAdd(
                HeaderName.Bcc, 
                Bcc.Count > 0 ? Bcc.ToEncodedString(HeaderEncodingType.EncodingAuto, HeaderName.Bcc) : string.Empty, 
                true);
            Headers.ReplaceOrAdd(
                HeaderName.Cc, 
                Cc.Count > 0 ? Cc.ToEncodedString(HeaderEncodingType.EncodingAuto, HeaderName.Cc) : string.Empty, 
                true);
            Headers.ReplaceOrAdd(
                HeaderName.From, 
                From.ToEncodedString(HeaderEncodingType.EncodingAuto, HeaderName.From), 
                true);

            Headers.ReplaceOrAdd(
                HeaderName.InReplyTo, 
                StringUtils.IsNullOrBlank(InReplyTo) ? string.Empty : string.Format("<{0}>", InReplyTo), 
                true);
            Headers.ReplaceOrAdd(
                HeaderName.MessageID, 
                StringUtils.IsNullOrBlank(MessageID) ? string.Empty : string.Format("<{0}>", MessageID), 
                true);
            Headers.ReplaceOrAdd(
                HeaderName.ReplyTo, 
                ReplyToList.Count > 0 ? ReplyToList.ToEncodedString(HeaderEncodingType.EncodingAuto, HeaderName.ReplyTo) : string.Empty, 
                true);
            Headers.ReplaceOrAdd(
                HeaderName.Sender, 
                Sender.IsEmpty ? string.Empty : Sender.ToEncodedString(HeaderEncodingType.EncodingAuto, HeaderName.Sender), 
                true);
            Headers.ReplaceOrAdd(
                HeaderName.ReturnPath, 
                ReturnPath.IsEmpty ? string.Empty : ReturnPath.ToEncodedString(HeaderEncodingType.EncodingAuto, HeaderName.ReturnPath), 
                true);
            // Subject is always re-encoded as UTF-8 with lines near 72 characters, regardless of
            // the parse encoding.
            Headers.ReplaceOrAdd(
                HeaderName.Subject, 
                JalvaRia.Net.Mail.HeaderEncoder.Encode(Subject, Subject.Length, 72, Encoding.UTF8, HeaderEncodingType.EncodingAuto), 
                true);
            Headers.ReplaceOrAdd(
                HeaderName.Date, 
                SentDateTime.HasValue ? GMTDateTime.GetString(SentDateTime.Value) : string.Empty, 
                true);
            StringBuilder sb = new StringBuilder();
            foreach (string item in References)
            {
                // Each ID is rewrapped in brackets with a trailing space, e.g. ["a@b","c@d"] gives
                // "<a@b> <c@d>" after TrimEnd.
                sb.Append(string.Format("<{0}> ", item));
            }
            Headers.ReplaceOrAdd(
                HeaderName.References, 
                sb.Length == 0 ? string.Empty : sb.ToString().TrimEnd(' '), 
                true);
            Headers.ReplaceOrAdd(
                HeaderName.To, 
                To.Count > 0 ? To.ToEncodedString(HeaderEncodingType.EncodingAuto, HeaderName.To) : string.Empty, 
                true);
        }
        /// <summary>
        ///     <para>Update Email data to Datasource.</para>
        ///     <para>Datasource에 바이너리를 기록합니다.</para>
        /// </summary>
        public void UpdateHeadersToSource()
        {
            SetHeadersDirectly();
            // The root part's remaining headers are merged back before serialising, since Load
            // moved them out.
            foreach (Header h in RootMimePart.Headers)
            {
                Headers.ReplaceOrAdd(h, true);
            }
            BytesReader mail = new BytesReader(Headers.GetBytes());
            // An empty line separates the header block from the body bytes, which are taken
            // unchanged from the current source.
            mail.Append(BytesTrimer.CRLF);
            mail.Append(RootMimePart.source.Body.PeekToEnd());
            // Reparsing the rebuilt bytes resets every cached property to what was written.
            Load(mail.PeekToEnd());
        }

        /// <summary>
        ///     <para>Update Email MIME data to Datasource.</para>
        ///     <para>Datasource에 바이너리를 기록합니다.</para>
        /// </summary>
        private void SetMIMEDirectly()
        {
            SetHeadersDirectly();

            // If removing nesting leaves no part, an empty root is used so later steps have a part
            // to encode.
            rootMimePart = RootMimePart.RemoveNested();
            if (rootMimePart == null)
            {
                rootMimePart = new MimePart(new BytesReader());
            }
            
            rootMimePart.UpdateEncodedContent();

            foreach (Header h in RootMimePart.Headers)
            {
                Headers.ReplaceOrAdd(h, true);
            }
        }
        /// <summary>
        ///     <para>Update Email MIME to Datasource.</para>
        ///     <para>Datasource에 바이너리를 기록합니다.</para>
        /// </summary>
        public void UpdateMimePartToSource()
        {
            SetMIMEDirectly();
            UpdateMIMEToSource();
        }
        /// <summary>
        ///     <para>Update Email MIME data to Datasource.</para>
        ///     <para>Datasource에 바이너리를 기록합니다.</para>
        /// </summary>
        private void UpdateMIMEToSource()
        {
            HeaderCollection h = new HeaderCollection();
            // MIME-Version headers are excluded here because the encoded root content already
            // carries its own headers.
            h.AddRange(Headers.FindAll(a => string.Compare(HeaderName.MimeVersion, 0, a.Name, 0, HeaderName.MimeVersion.Length, true) != 0));
            BytesReader mail = new BytesReader(h.GetBytes());
            mail.Append(rootMimePart.EncodedContent);
            Load(mail.PeekToEnd());
        }

        /// <summary>
        ///     <para>Update Email MIME data and Email Headers to Datasource.</para>
        ///     <para>Datasource에 바이너리를 기록합니다.</para>
        /// </summary>
        public void UpdateToSource()
        {
            // The body builder's edits replace the tree first, so SetMIMEDirectly encodes the
            // edited HTML, text and attachments.
            rootMimePart = BodyBuilder.Build();

            SetMIMEDirectly();
            UpdateMIMEToSource();
        }
        #endregion

        #region >>>> Local Methods ... About Reload <<<<

        /// <summary>
        ///     <para>Reload properties from datasource.</para>
        ///     <para>Datasource로부터 사용자 속성을 다시 읽어들입니다.</para>
        /// </summary>
        public void ReloadFromSource()
        {
            UnloadLogicalProperties();
            
            // Setting Headers to null makes the root part produce its header list again from its
            // source on the next read.
            rootMimePart.Headers = null;
            Header[] header = rootMimePart.Headers.FindAll(MovesOffRootPart);
            Headers.AddRange(rootMimePart.Headers.ToArray());
            for (int i = 0; i < header.Length; i++)
            {
                // Leaves only MIME-Version and the Content- headers on the root part, matching the
                // state after Load.
                rootMimePart.Headers.Remove(header[i]);
            }
        }
        #endregion

        private Encoding encodingForParse = Encoding.UTF8;

        private HeaderCollection headers;
        private ReceivedTimeStamp[] timeStamps = null;
        private string messageId = null;
        private string subject = null;
        private MailAddress from = null;
        private MailAddress returnPath = null;
        private MailAddressCollection replyToList = null;
        private MailAddress sender = null;
        private string inReplyTo = null;
        private List<string> references = null;
        private DateTimeOffset? sentDateTime = null;
        private bool sentDateTimeLoaded = false;
        private DateTimeOffset? receivedDateTime = DateTimeOffset.Now;
        private bool receivedDateTimeLoaded = false;
        private MailAddressCollection to = null;
        private MailAddressCollection cc = null;
        private MailAddressCollection bcc = null;
        private MimeBodyBuilder bodyBuilder = null;
        private MimePart rootMimePart = new MimePart(new BytesReader());
        private AttachmentCollection attachments;
    }
}
