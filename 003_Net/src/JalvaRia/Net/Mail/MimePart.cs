/*
 * Models one MIME entity that either comes from raw bytes or is built in memory. A part made from
 * a BytesReader keeps a HeaderBodySplitter in source and works out its headers, decoded body and
 * sub parts only on first read, caching each in a field. A part built in memory, or one whose
 * Content is set, has no source, and EncodedContent then writes its headers, a blank line, and
 * either the transfer-encoded body or each child between boundary delimiters. Header-derived
 * values are cached on first read, and the Headers setter resets most of those caches.
 * BodyStructure turns the part tree into a parenthesised string in the style of an IMAP
 * BODYSTRUCTURE response.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using JalvaRia.Net.Data;

namespace JalvaRia.Net.Mail
{
    /// <summary>
    /// Represents MIME single part from <see cref="MailMessage"/>.
    /// </summary>
    public sealed class MimePart
    {
        #region Members

        private MimePart parent;
        private HeaderCollection headers;
        /// <summary>
        /// Cached serialised form of this part, headers included; BuildEncodedContent fills it and
        /// UpdateEncodedContent sets it back to null.
        /// </summary>
        private byte[] encodedContent;
        /// <summary>
        /// Cached decoded body; null means DecodeContent has not run yet, and an empty array means
        /// there was nothing to decode.
        /// </summary>
        private byte[] content;
        /// <summary>
        /// Stays null until Children is first read, which creates the container and parses sub
        /// parts out of source.
        /// </summary>
        private MimeContainer children;
        private Header contentTypeHeader;
        private string charset;
        private string name;
        private string contentTransferEncoding;
        private Header contentDispositionHeader;
        private string contentLocation;
        private string contentDescription;
        private string contentId;
        private string boundary;
        /// <summary>
        /// Raw bytes of a parsed part. While this is non-null, Headers, Content and Children are
        /// read from it, and EncodedContent and GetStream hand back its bytes unchanged.
        /// </summary>
        internal HeaderBodySplitter source;
        private TransferEncodingType transferEncoding = TransferEncodingType.EncodingBase64;


        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets parent part.
        /// </summary>
        public MimePart Parent
        {
            get { return parent; }
            set { parent = value; }
        }

        /// <summary>
        /// Gets if this entity has sub parts.
        /// </summary>
        public bool HasChildren
        {
            // Reading Children may parse the source body on first access, so this check is not
            // free the first time.
            get { return Children.Count > 0; }
        }

        /// <summary>
        /// Gets if this entity is attachment.
        /// </summary>
        public bool IsAttachment
        {
            // Compared case-insensitively. Reading ContentDisposition adds an empty
            // Content-Disposition header when the part has none.
            get { return String.Compare(ContentDisposition, HeaderName.AttachmentDisposition, true) == 0; }
        }

        /// <summary>
        /// Gets or sets this entity content transfer encoding.
        /// </summary>
        public TransferEncodingType TransferEncoding
        {
            get { return transferEncoding; }
            set
            {
                transferEncoding = value;
                // Keeps the cached header string and the header collection in step with the enum,
                // so a later ContentTransferEncoding read parses back to the same value.
                contentTransferEncoding = TransferEncodingConverter.GetEncodingName(transferEncoding);
                Headers.ReplaceOrAdd(HeaderName.ContentTransferEncoding, contentTransferEncoding, true);
            }
        }

        /// <summary>
        /// Gets headers collection of this part.
        /// </summary>
        public HeaderCollection Headers
        {
            get
            {
                // Headers are built on first read: from the header bytes of source for a parsed
                // part, otherwise from the template collection.
                if (headers == null)
                {
                    if (source != null)
                    {
                        headers = new HeaderCollection(source.Headers.PeekToEnd());
                    }
                    else
                    {
                        headers = HeaderCollection.MimePartHeadersTemplate;
                    }
                }
                return headers;
            }
            set
            {
                headers = value;
                // The cached header values were read from the old collection, so they are dropped
                // and each getter searches the new one on its next read.
                ClearHeaderCache();
            }
        }

        /// <summary>
        /// Resets the cached Content-Type, Content-Disposition, transfer encoding, location,
        /// description and id values to null, so their getters look them up in Headers again.
        /// </summary>
        private void ClearHeaderCache()
        {
            contentTypeHeader = null;
            contentTransferEncoding = null;
            contentDispositionHeader = null;
            contentLocation = null;
            contentDescription = null;
            contentId = null;
        }

        #endregion
        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public MimePart()
        {
            transferEncoding = TransferEncodingType.EncodingBase64;
        }

        /// <summary>
        /// Creates part from raw data.
        /// </summary>
        internal MimePart(BytesReader reader)
        {
            // Nothing is split or decoded here; headers, body and children are only extracted from
            // the reader when their properties are first read.
            source = new HeaderBodySplitter(reader);
        }


        #endregion

        #region methods

        /// <summary>
        /// Reads text part to specified encoding.
        /// </summary>
        /// <param name="encoding">Text encoding.</param>
        /// <returns>Returns readed text.</returns>
        public string ReadText(Encoding encoding)
        {
            // Reading Content decodes the body according to Content-Transfer-Encoding on first
            // use.
            byte[] dataOfThisMimePart = this.Content;
            // The charset from Content-Type takes priority over the encoding passed in, unless it
            // is empty or "Binary". Encoding.GetEncoding throws for a name it does not know, and
            // that exception is swallowed, so the argument is used. For example, charset
            // iso-8859-1 with UTF8 passed in decodes as Latin-1.
            if (this.Charset.Length > 0 && 
                String.Compare(this.Charset, "Binary", true) != 0)
            {
                try
                {
                    encoding = Encoding.GetEncoding(this.Charset);
                }
                catch
                {
                    //Unknown charset(don't worry, we ignore it) , use default specified encoding
                }
            }

            return encoding.GetString(dataOfThisMimePart);
        }

        /// <summary>
        /// Writes text to this part.
        /// </summary>
        /// <param name="value">Text value to write.</param>
        /// <param name="encoding">Value encoding.</param>
        public void WriteText(string value, Encoding encoding)
        {
            // Charset goes into the Content-Type header first. The Content setter then switches
            // the transfer encoding to base64, or to binary when the text encodes to no bytes, and
            // drops source so the part is serialised from memory.
            this.Charset = encoding.HeaderName;
            this.Content = encoding.GetBytes(value);
        }

        /// <summary>
        /// Updates this part and it's sub parts encoded contents.
        /// </summary>
        public void UpdateEncodedContent()
        {
            // Only the cached bytes are dropped. For a multipart part, source is also cleared, so
            // the next EncodedContent read rebuilds it from the children instead of returning the
            // raw bytes. Leaf parts keep their source and still serialise to their original bytes.
            encodedContent = null;
            if (this.HasChildren)
            {
                source = null;
            }
           
            foreach (MimePart child in this.Children)
            {
                child.UpdateEncodedContent();
            }
        }

        /// <summary>
        /// Takes the first of three routes: an existing cache, the raw source bytes, or building
        /// from headers and content.
        /// </summary>
        private void BuildEncodedContent()
        {
            if (encodedContent != null)
            {
                return;
            }
            if (source != null)
            {
                // The whole raw entity, headers included, is reused verbatim, so header edits only
                // show up after UpdateHeadersToSource or after source is cleared.
                encodedContent = source.Source.PeekToEnd();
                return;
            }
            
            // Header bytes are followed by one more CRLF, which separates the header block from
            // the body.
            MemoryStream ms = new MemoryStream();
            byte[] temp = this.Headers.GetBytes();
            ms.Write(temp, 0, temp.Length);
            temp = Encoding.UTF8.GetBytes("\r\n");
            ms.Write(temp, 0, temp.Length);

            // Leaf part. The body is encoded according to the transferEncoding field, with lines
            // wrapped at 76 characters and CRLF. Any other encoding, such as binary, writes the
            // decoded bytes unchanged.
            if (this.Children.Count == 0)
            {
                switch (this.transferEncoding)
                {
                    case TransferEncodingType.EncodingQuotedPrintable:
                        QuotedPrintable qp = new QuotedPrintable(76, "\r\n");
                        temp = Encoding.UTF8.GetBytes(qp.Encode(this.Content, 0, -1));
                        break;

                    case TransferEncodingType.EncodingBase64:
                        Base64 base64 = new Base64(76, "\r\n");
                        temp = Encoding.UTF8.GetBytes(base64.Encode(this.Content, 0, -1));
                        break;

                    default:
                        temp = this.Content;
                        break;
                }
                ms.Write(temp, 0, temp.Length);

                this.encodedContent = ms.ToArray();
                ms.Close();

                return;
            }
           
            // Multipart part. Each child is written after a "--boundary" CRLF line, and the
            // child's EncodedContent serialises its own subtree recursively. No preamble is
            // written before the first delimiter.
            for (int i = 0; i < this.Children.Count; i++)
            {
                temp = Encoding.UTF8.GetBytes("--");
                ms.Write(temp, 0, temp.Length);
                temp = Encoding.UTF8.GetBytes(this.Boundary);
                ms.Write(temp, 0, temp.Length);
                temp = Encoding.UTF8.GetBytes("\r\n");
                ms.Write(temp, 0, temp.Length);
                temp = this.Children[i].EncodedContent;
                ms.Write(temp, 0, temp.Length);
                // A child that does not end in a line break gets one, so the next delimiter
                // starts its own line.
                if (temp.Length == 0 || temp[temp.Length - 1] != '\n')
                {
                    temp = Encoding.UTF8.GetBytes("\r\n");
                    ms.Write(temp, 0, temp.Length);
                }
            }
            // Closing delimiter. With boundary b1 and two children the output reads: headers,
            // CRLF, "--b1" CRLF, child 1, "--b1" CRLF, child 2, "--b1--" CRLF.
            temp = Encoding.UTF8.GetBytes("--");
            ms.Write(temp, 0, temp.Length);
            temp = Encoding.UTF8.GetBytes(this.Boundary);
            ms.Write(temp, 0, temp.Length);
            temp = Encoding.UTF8.GetBytes("--\r\n");
            ms.Write(temp, 0, temp.Length);


            this.encodedContent = ms.ToArray();
            ms.Close();
        }

        /// <summary>
        /// Gets content encoded with content-transfer-encoding.
        /// </summary>
        public byte[] EncodedContent
        {
            get
            {
                // The getter goes through BuildEncodedContent, so an existing encodedContent cache
                // is returned before the source is looked at.
                this.BuildEncodedContent();
                return this.encodedContent; 
            }
            set 
            {
                // Only source is replaced. Because BuildEncodedContent checks its cache first, the
                // getter returns these bytes only while encodedContent is null.
                this.source = new HeaderBodySplitter(value); 
            }
        }

        /// <summary>
        /// Gets or sets content bytes, encoding is done automatically acording content transfer encoding.
        /// </summary>
        public byte[] Content
        {
            get
            {
                DecodeContent();
                return this.content;
            }
            set 
            {
                // An empty array selects binary, anything else selects base64; going through
                // TransferEncoding also rewrites the Content-Transfer-Encoding header. Clearing
                // source makes serialisation use this new content.
                this.TransferEncoding = value.Length == 0 ? TransferEncodingType.EncodingBinary : TransferEncodingType.EncodingBase64;
                this.source = null;
                this.content = value; 
            }
        }

        /// <summary>
        /// Runs once per cached value. A part with no source decodes to an empty array.
        /// </summary>
        private void DecodeContent()
        {
            if (this.content != null)
            {
                return;
            }
            if (this.source == null)
            {
                this.content = new byte[0];
                return;
            }

            // Body is the part that follows the headers, so only that is decoded.
            byte[] encoded = this.source.Body.PeekToEnd();

            // The ContentTransferEncoding getter also syncs the transferEncoding field with the
            // header. For example, a "quoted-printable" header makes a later rebuild re-encode the
            // body as quoted-printable.
            TransferEncodingType enc = TransferEncodingConverter.ParseEncodingType(this.ContentTransferEncoding);
            if (enc == TransferEncodingType.EncodingBase64)
            {
                // Line length 0 and an empty separator because the codec is only used to decode
                // here.
                Base64 base64 = new Base64(0, "");
                this.content = base64.Decode(Encoding.UTF8.GetString(encoded));
                return;
            }
            if (enc == TransferEncodingType.EncodingQuotedPrintable)
            {
                QuotedPrintable qp = new QuotedPrintable(0, "");
                this.content = qp.Decode(Encoding.UTF8.GetString(encoded));
                return;  
            }

            // Binary, 7bit, 8bit and unrecognised encodings give the body bytes exactly as they
            // appear in the source.
            this.content = encoded;
        }

        /// <summary>
        /// Gets sub parts of this part.
        /// </summary>
        public MimeContainer Children
        {
            get
            {
                // The container is assigned to the field before ParseChildren runs, because
                // ParseChildren adds the parsed parts directly into that field.
                if (this.children == null)
                {
                    this.children = new MimeContainer(this);

                    this.ParseChildren();
                }
                return this.children; 
            }
            set 
            {
                // A null value is stored as is, so the next read creates a new container and
                // parses source again.
                this.children = value;
                if (children == null)
                {
                    return;
                }
                foreach (MimePart child in this.children)
                {
                    child.Parent = this.Parent;
                }
            }
        }

        /// <summary>
        /// Gets this part content type header.
        /// </summary>
        public Header ContentTypeHeader
        {
            get
            {
                // Header names are compared case-insensitively. When no Content-Type header
                // exists, an empty one is created and added, so even reading this property can
                // change Headers.
                if (this.contentTypeHeader == null)
                {
                    Header contentTypeHeader = this.Headers.Find(delegate(Header h)
                    {
                        return (String.Compare(h.Name, HeaderName.ContentType, true) == 0);
                    });
                    if (contentTypeHeader != null)
                    {
                        this.contentTypeHeader = contentTypeHeader;
                    }
                    else
                    {
                        this.contentTypeHeader = new Header(HeaderName.ContentType, String.Empty);
                        this.Headers.Add(this.contentTypeHeader);
                    }
                }
                return this.contentTypeHeader;
            }
        }

        /// <summary>
        /// Gets or sets content type. This method doesn't affect to ContentTypeHeader subvalues.If value passed
        /// is null or value is same as current content type nothing is done.
        /// </summary>
        public string ContentType
        {
            get { return this.ContentTypeHeader.PrimaryValue; }
            set 
            {
                // The comparison ignores case, so setting "Text/Plain" over "text/plain" leaves
                // the header untouched.
                if (value == null || String.Compare(value, this.ContentType, true) == 0)
                {
                    return;
                }
                this.ContentTypeHeader.Value = value;
            }
        }

        /// <summary>
        /// Adds missing values to target and overwrites existing ones in target with values from values.
        /// </summary>
        /// <param name="target">Collection to update.</param>
        /// <param name="values">Collection to take values from.</param>
        private void MergeValues(NameValueCollection target, NameValueCollection values)
        {
            // The NameValueCollection indexer replaces every value stored under an existing key. A
            // key with several values in the source collection arrives as one comma-joined string.
            foreach (string key in values.AllKeys)
            {
                target[key] = values[key];
            }
        }

        /// <summary>
        /// Gets if this part may have sub parts.
        /// </summary>
        public bool IsMultiPart
        {
            get
            {
                // Prefix test, case-insensitive: true when the content type starts with
                // HeaderName.MultiPart, whatever follows.
                return String.Compare(this.ContentType, 0, HeaderName.MultiPart, 0, HeaderName.MultiPart.Length, true) == 0;
               
            }
        }

        /// <summary>
        /// Gets or sets part Charset value from content type header. 
        /// Charsets contains encodings like iso-8859-1, etc...
        /// </summary>
        public string Charset
        {
            get
            {
                // Read once from the Content-Type charset subtag and cached. A missing tag gives
                // an empty string, which ReadText treats as "use the passed encoding".
                if (this.charset == null)
                {
                    this.charset = this.ContentTypeHeader.SubTags[HeaderName.Charset].Value;
                    if (this.charset == null)
                    {
                        this.charset = string.Empty;
                    }
                }
                return this.charset;
            }
            set
            {
                // A case-insensitive match with the current charset makes this a no-op, so "UTF-8"
                // over "utf-8" does not touch the header.
                if (value == null || String.Compare(this.Charset, value, true) == 0)
                {
                    return;
                }
                this.charset = value;
                // Set through the indexer, which adds a missing tag; the TagValue its getter
                // returns for a missing tag is not in the collection.
                this.ContentTypeHeader.SubTags[HeaderName.Charset] = new TagValue(HeaderName.Charset, value);
                this.ContentTypeHeader.UpdateSubValues(false);
            }
        }

        /// <summary>
        /// Gets or sets part name.
        /// </summary>
        public string Name
        {
            get 
            {
                // The Content-Disposition name parameter is checked first, and the Content-Type
                // name parameter is used only when it is empty. Reading ContentDispositionHeader
                // may add an empty Content-Disposition header.
                if (this.name == null)
                {
                    this.name = this.ContentDispositionHeader.SubTags[HeaderName.Name].Value;
                    if (this.name.Length == 0)
                    {
                        this.name = ContentTypeHeader.SubTags[HeaderName.Name].Value;
                    }
                }
                if (this.name == null)
                {
                    this.name = string.Empty;
                }

                return this.name; 
            }
            set 
            {
                // A new name is written into both Content-Type and Content-Disposition, so the two
                // parameters agree afterwards.
                if (value == null || String.Compare(value, this.Name, true) == 0)
                {
                    return;
                }
                this.name = value;
                this.ContentTypeHeader.SubTags[HeaderName.Name] = new TagValue(HeaderName.Name, value);
                this.ContentTypeHeader.UpdateSubValues(false);
                this.ContentDispositionHeader.SubTags[HeaderName.Name] = new TagValue(HeaderName.Name, value);
                this.ContentDispositionHeader.UpdateSubValues(false);
            }
        }

        /// <summary>
        /// Gets part content transfer encoding.Returns string.Empty if none specified.
        /// </summary>
        public string ContentTransferEncoding
        {
            get
            {
                // Cached after the first header lookup. A part with no Content-Transfer-Encoding
                // header reports an empty string.
                if (this.contentTransferEncoding == null)
                {
                    Header cte = this.Headers.Find(delegate(Header h)
                    {
                        return (String.Compare(h.Name, HeaderName.ContentTransferEncoding, true) == 0);
                    });
                    this.contentTransferEncoding = cte != null ? cte.Value : null;
                    if (this.contentTransferEncoding == null)
                    {
                        this.contentTransferEncoding = String.Empty;
                    }
                }
                // Runs on every read, not just the first, so each read resets the transferEncoding
                // field from the header text that BuildEncodedContent will use.
                this.transferEncoding = TransferEncodingConverter.ParseEncodingType(this.contentTransferEncoding);
                return this.contentTransferEncoding;
            }
        }

        /// <summary>
        /// Gets content disposition header.
        /// </summary>
        public Header ContentDispositionHeader
        {
            get
            {
                // Same lookup as ContentTypeHeader, but a missing header is created empty and
                // inserted with ReplaceOrAdd.
                if (this.contentDispositionHeader == null)
                {
                    Header contentDispositionHeader = this.Headers.Find(delegate(Header h)
                    {
                        return (String.Compare(h.Name, HeaderName.ContentDisposition, true) == 0);
                    });
                    if (contentDispositionHeader != null)
                    {
                        this.contentDispositionHeader = contentDispositionHeader;
                    }
                    else
                    {
                        this.contentDispositionHeader = new Header(HeaderName.ContentDisposition, String.Empty);
                        this.Headers.ReplaceOrAdd(this.contentDispositionHeader, true);
                    }
                }
                return this.contentDispositionHeader;
            }
        }

        /// <summary>
        /// Gets or sets content disposition header primary value. This method doesn't affect to ContentDispositionHeader 
        /// subvalues. If value passed is null or value is same as current content disposition, than nothing is done.
        /// </summary>
        public string ContentDisposition
        {
            get { return this.ContentDispositionHeader.PrimaryValue; }
            set 
            {
                // Case-insensitive no-op check, as with ContentType; only the primary value is
                // changed.
                if (value == null || String.Compare(value, this.ContentDisposition, true) == 0)
                {
                    return;
                }
                this.ContentDispositionHeader.Value = value;
            }
        }

        /// <summary>
        /// Gets or sets part content-location.
        /// </summary>
        public string ContentLocation
        {
            get
            {
                // A missing Content-Location header is cached as an empty string, so the lookup is
                // not repeated.
                if (this.contentLocation == null)
                {
                    Header ci = this.Headers.Find(delegate(Header h)
                    {
                        return (String.Compare(h.Name, HeaderName.ContentLocation, true) == 0);
                    });
                    this.contentLocation = ci != null ? ci.Value : null;
                    if (this.contentLocation == null)
                    {
                        this.contentLocation = "";
                    }
                }
                return this.contentLocation;
            }
            set
            {
                // The setter writes straight through to Headers with ReplaceOrAdd, so at most one
                // Content-Location header is kept in step with the cache.
                this.contentLocation = value;
                this.Headers.ReplaceOrAdd(HeaderName.ContentLocation, this.contentLocation, true);
            }
        }

        /// <summary>
        /// Gets or sets part content-description.
        /// </summary>
        public string ContentDescription
        {
            get
            {
                if (this.contentDescription == null)
                {
                    Header ci = this.Headers.Find(delegate(Header h)
                    {
                        return (String.Compare(h.Name, HeaderName.ContentDescription, true) == 0);
                    });
                    this.contentDescription = ci != null ? ci.Value : null;
                    if (this.contentDescription == null)
                    {
                        this.contentDescription = "";
                    }
                }
                return this.contentDescription;
            }
            set
            {
                this.contentDescription = value;
                this.Headers.ReplaceOrAdd(HeaderName.ContentDescription, this.contentDescription, true);
            }
        }

        /// <summary>
        /// Gets or sets part content id.
        /// </summary>
        public string ContentID
        {
            get
            {
                // The stored header value is stripped of angle brackets, so "<img1@host>" is
                // reported as "img1@host".
                if (this.contentId == null)
                {
                    Header ci = this.Headers.Find(delegate(Header h)
                    {
                        return (String.Compare(h.Name, HeaderName.ContentID, true) == 0);
                    });
                    this.contentId = ci != null ? ci.Value : null;
                    if (this.contentId == null)
                    {
                        this.contentId = "";
                    }
                    this.contentId = this.contentId.Trim('<', '>');
                }
                return this.contentId; 
            }
            set
            {
                // Angle brackets are stripped here too, and the header is written with the bare
                // id.
                value = value.Trim('<', '>');
                this.contentId = value;
                if (!String.IsNullOrEmpty(this.contentId))
                {
                    //Content-Disposition: attachment causes this image not to be shown on some mail clients (thunderbird ok)!!!
                    this.ContentDispositionHeader.PrimaryValue = "inline";
                }
                this.Headers.ReplaceOrAdd(HeaderName.ContentID, this.contentId, true);
            }
        }

        /// <summary>
        /// Uses the same prefix test as IsMultiPart. A non-multipart part returns an empty string,
        /// which makes ParseChildren stop without adding any children.
        /// </summary>
        private string GetMultipartBoundary()
        {
            if (String.Compare(this.ContentType, 0, HeaderName.MultiPart, 0, HeaderName.MultiPart.Length, true) == 0)
            {
                return this.Boundary;
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets or sets MIME sub-part boundary. You are not allowed to specify ' or ".
        /// </summary>
        public string Boundary
        {
            get
            {
                // Read once from the Content-Type boundary subtag; a missing tag gives an empty
                // string.
                if (this.boundary == null)
                {
                    this.boundary = this.ContentTypeHeader.SubTags[HeaderName.Boundary].Value;
                    if (this.boundary == null)
                    {
                        this.boundary = string.Empty;
                    }
                }
                return this.boundary;
            }
            set
            {
                // The comparison ignores case, so changing only the letter case of the boundary
                // does nothing.
                if (value == null || String.Compare(this.Boundary, value, true) == 0)
                {
                    return;
                }
                this.boundary = value;
                this.ContentTypeHeader.SubTags[HeaderName.Boundary] = new TagValue(HeaderName.Boundary, value);
                this.ContentTypeHeader.UpdateSubValues(false);
            }
        }

        /// <summary>
        /// Scans a copy of the body for "--" followed by the boundary, compared case-insensitively.
        /// Each match ends the previous child and starts the next one. Any preamble before the
        /// first delimiter is skipped.
        /// </summary>
        private void ParseChildren()
        {
            if (source == null)
            {
                return;
            }

            string b = GetMultipartBoundary();
            if (b.Length == 0)
            {
                return;
            }

            // A copy is walked so the body reader in source keeps its own position.
            BytesReader readed = source.Body.Copy();

            BytesReader tempBlock = null;
            while ((readed = readed.IndexOf('-')) != null)
            {
                // Marks the first dash of a possible delimiter, which is where the current child's
                // bytes end.
                BytesReader boundaryStart = readed.Copy();
                readed++;
                if (readed.Value == '-')
                {
                    readed++;
                    //Ok lets check for boundary
                    byte[] strb = new byte[b.Length];
                    // If fewer bytes than the boundary length remain, no delimiter can follow, so
                    // the scan stops.
                    int i = readed.Read(strb, 0, strb.Length);
                    if (i != strb.Length)
                    {
                        break;
                    }
                    if (String.Compare(Encoding.UTF8.GetString(strb), b, true) != 0)
                    {
                        //Not boundary
                        readed.Seek(-i, SeekOrigin.Current);
                        // Seeking back by the bytes just read leaves the reader right after the
                        // two dashes, so the search resumes from there.
                        continue;
                    }
                    // Skips the rest of the delimiter line, including CR, LF and any blanks, so
                    // the next child starts at its first header byte.
                    while (readed.Value == '\r' ||
                        readed.Value == '\n' ||
                        readed.Value == ' ' ||
                        readed.Value == '\t')
                    {
                        readed++;
                    }

                    if (tempBlock == null)
                    {
                        tempBlock = readed.Copy();
                    }
                    else
                    {
                        // The child gets the bytes from tempBlock up to boundaryStart, including
                        // the line break before the delimiter. For a body of "--b" CRLF "A" CRLF
                        // "--b" CRLF "B" CRLF "--b--", the children are "A" CRLF and "B" CRLF.
                        children.Add(new MimePart(tempBlock.Copy(boundaryStart - tempBlock)));
                        byte[] dd = new byte[2];
                        readed.Read(dd, 0, dd.Length);
                        // Two dashes right after the boundary mark the closing delimiter, so
                        // parsing ends and the epilogue is ignored.
                        if (dd[0] == '-' && dd[1] == '-')
                        {
                            tempBlock = null;
                            break;
                        }
                        // Not a closing delimiter, so the two bytes are put back and the next
                        // child starts at the current position.
                        readed.Seek(-2, SeekOrigin.Current);
                        tempBlock = readed.Copy();
                    }
                }
            }
            // The body ended without a closing delimiter, so everything after the last delimiter
            // becomes the final child.
            if (tempBlock != null)
            {
                children.Add(new MimePart(tempBlock.Copy()));
            }
        }

        /// <summary>
        /// Updates headers to the source data.
        /// </summary>
        public void UpdateHeadersToSource()
        {
            // Rebuilds the raw entity from the current Headers, a CRLF and the original body
            // bytes. A parsed part can then carry header edits while its body is still written
            // verbatim. It does nothing for a part built in memory.
            if (source == null)
            {
                return;
            }
            
            BytesReader b = new BytesReader(this.Headers.GetBytes());
            b.Append(BytesTrimer.CRLF);
            b.Append(this.source.Body.PeekToEnd());

            this.source = new HeaderBodySplitter(b);
        }

        /// <summary>
        /// Returns stream from encoded data.
        /// </summary>
        /// <returns></returns>
        public Stream GetStream()
        {
            // For a parsed part, the raw source bytes are returned directly; otherwise
            // EncodedContent builds, or reuses, the serialised form.
            if (source != null)
            {
                return new MemoryStream(source.Source.PeekToEnd());
            }
            return new MemoryStream(this.EncodedContent);
        }

        public string BinaryImage
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Returns body structure.
        /// </summary>
        public string BodyStructure
        {
            // A multipart part lists each child's structure back to back with no separator, then a
            // space, the multipart subtype and its parameters, all in one pair of parentheses.
            get
            {
                if (this.HasChildren)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("(");
                    foreach (MimePart part in this.Children)
                    {
                        sb.Append(part.BodyStructure);
                    }
                    sb.Append(" ");
                    sb.Append(this.GetMultipartTypeStructure());
                    sb.Append(")");
                    return sb.ToString();
                }
                return this.GetPartStructure();
            }
        }

        /// <summary>
        /// Splits the content type at the first slash: "text/plain" gives "text" and "plain". A
        /// value with no slash keeps the whole string as the main type and an empty subtype.
        /// </summary>
        private string GetPartStructure()
        {
            string subType = String.Empty;

            string mainType = ContentType;

            int index = mainType.IndexOf('/');
            if (index != -1)
            {
                subType = mainType.Substring(index + 1);
                mainType = mainType.Substring(0, index);
            }
            Header header = Headers.Find(delegate(Header p) { return String.Compare(p.Name, HeaderName.ContentType, true) == 0; });

            string pairs = "NIL";
            // Content-Type parameters become quoted name-value pairs in parentheses, or NIL when
            // there are none.
            if (header != null && header.SubTags.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (TagValue pair in header.SubTags)
                {
                    sb.Append(string.Format("\"{0}\" \"{1}\" ", pair.Tag, pair.Value));
                }

                pairs = string.Format("({0})", sb.ToString().TrimEnd());
            }
            // Content id, description and transfer encoding are each quoted when non-empty and NIL
            // otherwise.
            string cid = ContentID.Length > 0 ? string.Format("\"{0}\"", ContentID) : "NIL";
            string description = ContentDescription.Length > 0 ? string.Format("\"{0}\"", ContentDescription) : "NIL";
            string encoding = ContentTransferEncoding.Length > 0 ? string.Format("\"{0}\"", ContentTransferEncoding) : "NIL";

            // The size counts the whole entity, headers included: the raw source length for a
            // parsed part, otherwise the length of the serialised form.
            int size = this.source != null ? source.Source.Length : this.EncodedContent.Length;

            return string.Format("(\"{0}\" \"{1}\" {2} {3} {4} {5} {6})", mainType, subType, pairs, cid, description, encoding, size);
        }

        /// <summary>
        /// Gives the multipart subtype, defaulting to MIXED when there is no slash or nothing after
        /// it. It is unquoted when there are no parameters, and quoted and followed by the
        /// parenthesised parameter list otherwise.
        /// </summary>
        private string GetMultipartTypeStructure()
        {
            string subType = String.Empty;

            string mainType = ContentType;

            int index = mainType.IndexOf('/');
            if (index != -1)
            {
                subType = mainType.Substring(index + 1);
            }
            if (StringUtils.IsNullOrBlank(subType))
            {
                subType = "MIXED";
            }
            Header header = Headers.Find(delegate(Header p) { return String.Compare(p.Name, HeaderName.ContentType, true) == 0; });
            if (header == null || header.SubTags.Count == 0)
            {
                return subType;
            }

            StringBuilder sb = new StringBuilder();
            foreach (TagValue pair in header.SubTags)
            {
                sb.Append(string.Format("\"{0}\" \"{1}\" ", pair.Tag, pair.Value));
            }

            return string.Format("\"{0}\" ({1})", subType, sb.ToString().TrimEnd());
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Removes unnecessary nested parts.
        /// </summary>
        /// <returns>Returns subpart what left after ommiting unnecessary nested parts.</returns>
        public MimePart RemoveNested()
        {
            // Works bottom-up: each child is collapsed first, and children that collapse to null
            // are dropped. A multipart with one remaining child is replaced by that child, an
            // empty multipart becomes null, and any other part is returned itself. For example,
            // multipart/mixed holding only a multipart/alternative that holds one text/plain part
            // returns that text/plain part.
            MimeContainer temp = new MimeContainer(null);
            foreach (MimePart child in this.Children)
            {
                MimePart clr = child.RemoveNested();
                if (clr == null)
                {
                    continue;
                }
                temp.Add(clr);
            }
            this.Children = temp;

            MimePart part = this;

            if (this.IsMultiPart && this.Children.Count == 1)
            {
                part = this.Children[0];
            }
            else if(this.IsMultiPart && this.Children.Count == 0)
            {
                part = null;
            }
            return part;
        }

        /// <summary>
        /// Converts this part to <see cref="JalvaRia.Net.Mail.Attachment"/>
        /// </summary>
        /// <returns>Returns this part as attachment</returns>
        public Attachment ToAttachment()
        {
            return new Attachment(this);
        }

        #endregion
    }
}
