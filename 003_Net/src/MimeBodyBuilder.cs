/*
 * Finds the plain-text and HTML body parts of an existing MIME tree, lets callers read or replace
 * those bodies as strings, and builds a new tree around them. Parse runs once: it picks a body
 * root, chooses the first plain and first HTML leaf below it, and gathers every other leaf of the
 * whole tree into otherParts. Attachments, BuildInlineImages and BuildAttachments all read
 * otherParts. Body text is read lazily with the constructor's encoding, and the changed flags keep
 * text set by a caller from being overwritten by rereads. Build nests multipart/alternative inside
 * an optional multipart/related, then inside an optional multipart/mixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalvaRia.Net.Mail;

class MimeBodyBuilder
{
    private MimePart rootPart;
    private bool isModified;
    private bool isHtmlChanged;
    /// <summary>
    /// Collects every leaf part that is not the chosen plain or HTML body, filled by CollectOtherParts.
    /// </summary>
    private MimeContainer otherParts = new MimeContainer(null);
    private System.Text.Encoding currentBodyEncoding = System.Text.Encoding.UTF8;
    private string htmlBody;
    private bool isPlainTextChanged;
    private string plainTextBody;
    private MimePart plainTextMimePart;
    private MimePart bodyRootPart;
    private MimePart htmlMimePart;
    /// <summary>
    /// Set by the first Parse, after which Parse returns at once, so later edits to the tree are
    /// not seen by the part lookups.
    /// </summary>
    private bool inited;

    public MimeBodyBuilder(MimePart rootPart, System.Text.Encoding bodyEncoding)
    {
        this.rootPart = rootPart;
        this.currentBodyEncoding = bodyEncoding;            
    }

    public bool IsModified
    {
        get
        {
            return isModified;
        }
        set
        {
            isModified = value;
        }
    }

    public MimeContainer Attachments
    {
        get
        {
            // Each access rereads any body text a caller has not set, then returns the same
            // leftover container filled by Parse.
            GetTextBodyParts();
            return otherParts;
        }
    }

    public bool HtmlChanged
    {
        get
        {
            return isHtmlChanged;
        }
    }

    public string Html
    {
        get
        {
            if (htmlBody == null)
            {
                // Reached whenever no text is cached, including after Html was set to null. The
                // flag is cleared and the text is reread, so assigning null discards an earlier
                // assignment. With no HTML part the body becomes the empty string.
                GetTextBodyParts();
                isHtmlChanged = false;
                if (htmlBody == null)
                {
                    htmlBody = string.Empty;
                }
            }
            return htmlBody;
        }
        set
        {
            isHtmlChanged = true;
            htmlBody = value;
        }
    }

    public bool PlainTextChanged
    {
        get { return isPlainTextChanged; }
    }

    public string PlainText
    {
        get
        {
            if (plainTextBody == null)
            {
                GetTextBodyParts();
                isPlainTextChanged = false;
                if (plainTextBody == null)
                {
                    plainTextBody = string.Empty;
                }
            }
            return plainTextBody;
        }
        set
        {
            plainTextBody = value;
            isPlainTextChanged = true;
        }
    }

    public MimePart PlainTextPart
    {
        get 
        {
            Parse();
            return plainTextMimePart;
        }
    }

    public MimePart HtmlPart
    {
        get 
        {
            Parse();
            return htmlMimePart;
        }
    }

    public void Parse()
    {
        if (inited)
        {
            return;
        }

        inited = true;

        // Order matters: the body parts must be chosen before CollectOtherParts, which excludes
        // them from the leftover list.
        bodyRootPart = FindBodyRoot(rootPart);
        List<MimePart> bodyParts = CollectChildParts(bodyRootPart);
        FindBodyParts(bodyParts);
        CollectOtherParts(rootPart);
    }

    private void GetTextBodyParts()
    {
        Parse();
        // Text that a caller set is kept; only unchanged bodies are read from the parts.
        if (PlainTextPart != null && !isPlainTextChanged)
        {
            plainTextBody = PlainTextPart.ReadText(currentBodyEncoding);
        }
        if (HtmlPart != null && !isHtmlChanged)
        {
            htmlBody = HtmlPart.ReadText(currentBodyEncoding);
        }
    }

    /// <summary>
    /// Follows the first child down until it reaches a multipart/alternative part or a leaf; an
    /// attachment leaf gives null. For a multipart/mixed holding an alternative part and a PDF, the
    /// alternative part is returned. For a mixed part whose first child is text/plain, that text
    /// part itself becomes the body root.
    /// </summary>
    private MimePart FindBodyRoot(MimePart part)
    {
        if (part == null)
        {
            return null;
        }
        if (String.Compare(part.ContentType, HeaderName.MultiPartAlternative, true) == 0)
        {
            return part;
        }
        if (part.HasChildren)
        {
            return FindBodyRoot(part.Children[0]);
        }
        if (part.IsAttachment)
        {
            return null;
        }
        return part;
    }

    private List<MimePart> CollectChildParts(MimePart part)
    {
        List<MimePart> allChildParts = new List<MimePart>();
        if (part == null)
        {
            return allChildParts;
        }
        if (!part.HasChildren)
        {
            if (part.IsAttachment)
            {
                return allChildParts;
            }
            allChildParts.Add(part);
            return allChildParts;
        }
        // Only alternative and related containers are descended. Any other multipart, such as a
        // nested multipart/mixed, adds no body candidates.
        if (String.Compare(part.ContentType, HeaderName.MultiPartAlternative, true) != 0 &&
            String.Compare(part.ContentType, HeaderName.MultiPartRelated, true) != 0)
        {
            return allChildParts;
        }
        foreach (MimePart childPart in part.Children)
        {
            allChildParts.AddRange(CollectChildParts(childPart));
        }
        return allChildParts;
    }

    private void FindBodyParts(List<MimePart> allChildParts)
    {
        foreach (MimePart childPart in allChildParts)
        {
            string ctype = childPart.ContentType;

            if (childPart.IsAttachment) continue;

            // An empty content type counts as plain text. The HTML test compares only the length
            // of ContentTypeTextHtml, ignoring case, so a longer type starting with it also
            // matches. The first match of each kind wins, and the loop stops once both are found.
            if (String.Compare(ctype, HeaderName.ContentTypeTextPlain, true) == 0 ||
                String.Compare(ctype, HeaderName.ContentTypeText, true) == 0 ||
                ctype.Length == 0)
            {
                if (plainTextMimePart == null)
                {
                    plainTextMimePart = childPart;
                }
            }
            else if (String.Compare(ctype, 0, HeaderName.ContentTypeTextHtml, 0, HeaderName.ContentTypeTextHtml.Length, true) == 0)
            {
                if (htmlMimePart == null)
                {
                    htmlMimePart = childPart;
                }
            }

            if (htmlMimePart != null && plainTextMimePart != null)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Walks from rootPart rather than the body root and keeps every leaf except the two chosen
    /// body parts, so attachments and unused text leaves both land here. If rootPart is itself a
    /// non-body leaf, it becomes the only entry.
    /// </summary>
    private void CollectOtherParts(MimePart part)
    {
        if (part == null)
        {
            return;
        }
        if (!part.HasChildren)
        {
            if ((part == plainTextMimePart) || (part == htmlMimePart))
            {
                return;
            }
            this.otherParts.Add(part);
            return;
        }
        foreach (MimePart childPart in part.Children)
        {
            CollectOtherParts(childPart);
        }
    }

    /// <summary>
    /// The call order fixes the nesting: the alternative part is innermost and mixed is outermost.
    /// Each later step wraps the previous result only when it has parts to add.
    /// </summary>
    public MimePart Build()
    {
        MimePart ret = BuildAlternative();

        ret = BuildInlineImages(ret);

        ret = BuildAttachments(ret);

        return ret;
    }

    private MimePart BuildAlternative()
    {
        Parse();

        MimePart plainPart = PlainTextPart;
        MimePart htmlPart = HtmlPart;

        MimePart part = new MimePart()
        {
            ContentType = HeaderName.MultiPartAlternative,
            Boundary = BoundaryGenerator.NewBoundary(-1)
        };

        // A new part is made only when the tree had none. PlainText can be non-empty here only
        // after a caller set it, because the getter yields empty text without a part.
        // PlainTextChanged is then true, so the write below fills the part, and PlainTextPart
        // returns it from now on.
        if (plainPart == null && PlainText.Length > 0)
        {
            plainPart = new MimePart();
            plainPart.ContentType = HeaderName.ContentTypeTextPlain;
            plainTextMimePart = plainPart;
        }

        if (htmlPart == null && Html.Length > 0)
        {
            htmlPart = new MimePart();
            htmlPart.ContentType = HeaderName.ContentTypeTextHtml;
            htmlMimePart = htmlPart;
        }

        // Only changed text is written back, always as UTF-8 whatever encoding was used for
        // reading; unchanged parts keep their content.
        if (plainPart != null && PlainTextChanged)
        {
            plainPart.WriteText(PlainText, Encoding.UTF8);
        }
        if (htmlPart != null && HtmlChanged)
        {
            htmlPart.WriteText(Html, Encoding.UTF8);
        }
        // Covers a message whose root is a single non-body leaf, which CollectOtherParts made the
        // only attachment.
        if (this.Attachments.Count == 1 && this.Attachments[0] == this.rootPart){
            this.Attachments[0].UpdateHeadersToSource();
        }

        List<MimePart> removeParts = new List<MimePart>();

        // Non-multipart siblings of the plain text body inside a multipart/alternative are moved
        // out of the attachment list and kept inside the new alternative part; siblings in any
        // other container stay attachments.
        if (PlainTextPart != null && PlainTextPart.Parent != null
            && String.Compare(PlainTextPart.Parent.ContentType, HeaderName.MultiPartAlternative, true) == 0)
        {
            foreach (MimePart child in PlainTextPart.Parent.Children)
            {
                if (!child.IsMultiPart && child != PlainTextPart
                    && child != HtmlPart)
                {
                    removeParts.Add(child);
                }
            }
        }
        foreach (MimePart removePart in removeParts)
        {
            Attachments.Remove(removePart);
        }

        if (plainPart != null){
            part.Children.Add(plainPart);
        }
        if (htmlPart != null) {
            part.Children.Add(htmlPart);
        }

        // Moved siblings follow the body parts. For alternative [text/plain, text/html,
        // text/calendar], the new alternative holds plain, HTML, then calendar, and calendar
        // leaves Attachments. With no bodies at all the alternative part has no children.
        part.Children.AddRange(removeParts);

        return part;
    }

    private MimePart BuildInlineImages(MimePart part)
    {
        // With an HTML body, parts with a Content-ID are treated as inline images and wrapped with
        // the body in multipart/related; without one, BuildAttachments takes them all.
        MimePart[] imageParts = this.Attachments.FindAll(mp => mp.ContentID.Length > 0);

        // Content-ID parts are only taken here when an HTML body exists, including one created in
        // BuildAlternative. BuildAttachments then takes just the parts without a Content-ID, so
        // each leftover part is placed once.
        if (imageParts.Length == 0 || htmlMimePart == null)
        {
            return part;
        }
        MimePart multipartRelated = new MimePart()
        {
            ContentType = HeaderName.MultiPartRelated,
            Boundary = BoundaryGenerator.NewBoundary(-1),
            Children = {part}
        };

        multipartRelated.Children.AddRange(imageParts);

        return multipartRelated;
    }

    private MimePart BuildAttachments(MimePart part)
    {
        MimePart[] attachmentParts;

        if (htmlMimePart != null)
        {
            attachmentParts = this.Attachments.FindAll(mp => mp.ContentID.Length == 0);
        }
        else
        {
            // Without an HTML body no related part was built, so every leftover part, with or
            // without a Content-ID, goes under multipart/mixed.
            attachmentParts = this.Attachments.ToArray();
        }

        if (attachmentParts.Length == 0)
        {
            return part;
        }

        MimePart multipartMixed = new MimePart()
        {
            ContentType = HeaderName.MultiPartMixed,
            Boundary = BoundaryGenerator.NewBoundary(-1),
            Children = {part}
        };
        multipartMixed.Children.AddRange(attachmentParts);
        return multipartMixed;
    }
}
