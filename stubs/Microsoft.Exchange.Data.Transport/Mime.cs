// Stand-in for the mail server's MIME model (Microsoft.Exchange.Data.Mime). It works on a MimeKit
// message and marks it modified, so the MailItem writes the change out.
using System.IO;
using System.Linq;
using MimeKit;

namespace Microsoft.Exchange.Data.Mime
{
    public enum HeaderId
    {
        Received
    }

    public enum ContentTransferEncoding
    {
        Unknown,
        SevenBit,
        EightBit,
        Binary,
        QuotedPrintable,
        Base64
    }

    public enum CachingMode
    {
        Copy
    }

    public class MimeDocument
    {
        private readonly MimeDocument owner;
        private bool modified;

        internal MimeDocument(MimeMessage message, MimeDocument owner = null)
        {
            Message = message;
            this.owner = owner;
        }

        internal MimeMessage Message { get; }

        /// <summary>
        /// Set by every change; a change to an embedded message marks the outer one.
        /// </summary>
        internal bool Modified
        {
            get { return modified; }
            set
            {
                modified = value;
                if (value && owner != null)
                {
                    owner.Modified = true;
                }
            }
        }

        /// <summary>
        /// The top part: the message headers with the body that follows them.
        /// </summary>
        public MimePart RootPart
        {
            get { return new MimePart(this, Message.Headers, Message.Body); }
        }
    }

    public class MimePart
    {
        private readonly MimeDocument document;
        private readonly MimeEntity entity;

        internal MimePart(MimeDocument document, MimeKit.HeaderList headers, MimeEntity entity)
        {
            this.document = document;
            this.entity = entity;
            Headers = new HeaderList(document, headers);
        }

        public HeaderList Headers { get; }

        public ContentTransferEncoding ContentTransferEncoding
        {
            get
            {
                MimeKit.MimePart part = entity as MimeKit.MimePart;
                switch (part == null ? ContentEncoding.Default : part.ContentTransferEncoding)
                {
                    case ContentEncoding.SevenBit:
                        return ContentTransferEncoding.SevenBit;
                    case ContentEncoding.EightBit:
                        return ContentTransferEncoding.EightBit;
                    case ContentEncoding.Binary:
                        return ContentTransferEncoding.Binary;
                    case ContentEncoding.QuotedPrintable:
                        return ContentTransferEncoding.QuotedPrintable;
                    case ContentEncoding.Base64:
                        return ContentTransferEncoding.Base64;
                    default:
                        return ContentTransferEncoding.Unknown;
                }
            }
        }

        /// <summary>
        /// The decoded content.
        /// </summary>
        public Stream GetContentReadStream()
        {
            MemoryStream content = new MemoryStream();
            MimeKit.MimePart part = entity as MimeKit.MimePart;
            if (part != null && part.Content != null)
            {
                part.Content.DecodeTo(content);
            }
            content.Position = 0;
            return content;
        }

        /// <summary>
        /// Replaces the content with the decoded bytes of the stream, to be written out in the
        /// given transfer encoding.
        /// </summary>
        public void SetContentStream(ContentTransferEncoding encoding, Stream stream, CachingMode cachingMode)
        {
            MimeKit.MimePart part = (MimeKit.MimePart)entity;
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            part.Content = new MimeContent(copy);
            part.ContentTransferEncoding = ToContentEncoding(encoding);
            document.Modified = true;
        }

        private static ContentEncoding ToContentEncoding(ContentTransferEncoding encoding)
        {
            switch (encoding)
            {
                case ContentTransferEncoding.SevenBit:
                    return ContentEncoding.SevenBit;
                case ContentTransferEncoding.EightBit:
                    return ContentEncoding.EightBit;
                case ContentTransferEncoding.Binary:
                    return ContentEncoding.Binary;
                case ContentTransferEncoding.QuotedPrintable:
                    return ContentEncoding.QuotedPrintable;
                case ContentTransferEncoding.Base64:
                    return ContentEncoding.Base64;
                default:
                    return ContentEncoding.Default;
            }
        }
    }

    public class HeaderList
    {
        private readonly MimeDocument document;
        private readonly MimeKit.HeaderList headers;

        internal HeaderList(MimeDocument document, MimeKit.HeaderList headers)
        {
            this.document = document;
            this.headers = headers;
        }

        public Header FirstChild
        {
            get { return headers.Count == 0 ? null : new Header(headers[0]); }
        }

        public Header FindFirst(HeaderId id)
        {
            return FindAll(id).FirstOrDefault();
        }

        public Header[] FindAll(HeaderId id)
        {
            string name = id.ToString();
            return headers.Where(h => string.Equals(h.Field, name, System.StringComparison.OrdinalIgnoreCase)).Select(h => new Header(h)).ToArray();
        }

        /// <summary>
        /// Inserts before refChild, or at the end when refChild is null.
        /// </summary>
        public void InsertBefore(Header newChild, Header refChild)
        {
            int index = refChild == null ? -1 : headers.IndexOf(refChild.Inner);
            if (index == -1)
            {
                headers.Add(newChild.Inner);
            }
            else
            {
                headers.Insert(index, newChild.Inner);
            }
            document.Modified = true;
        }
    }

    public class Header
    {
        internal Header(MimeKit.Header inner)
        {
            Inner = inner;
        }

        internal MimeKit.Header Inner { get; }

        public static Header Create(string name)
        {
            return new Header(new MimeKit.Header(name, string.Empty));
        }

        public string Value
        {
            get { return Inner.Value; }
            set { Inner.Value = value; }
        }
    }
}
