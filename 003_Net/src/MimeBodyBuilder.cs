using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalvaRia.Net.Mail;

/// <summary>
/// Splits an existing MIME tree into plain text, HTML and the remaining parts, and rebuilds it as
/// alternative, then related for images with a Content-ID, then mixed for attachments.
/// </summary>
class MimeBodyBuilder
{
    private MimePart rootPart;
    private bool htmlBodyUpdated;
    private bool isPhtmlChanged;
    /// <summary>
    /// Collects every leaf part that is not the chosen plain or HTML body, filled by GetChildParts.
    /// </summary>
    private MimeContainer currentChild = new MimeContainer(null);
    private System.Text.Encoding currentBodyEncoding = System.Text.Encoding.UTF8;
    private string phtmlBody;
    private bool isPrivatePhtmlChanged;
    private string privateMailBody;
    private MimePart pormalMimePart;
    private MimePart currentPInlineMimePart;
    private MimePart currentPrivateMimePart;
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
            return htmlBodyUpdated;
        }
        set
        {
            htmlBodyUpdated = value;
        }
    }

    public MimeContainer Attachments
    {
        get
        {
            GetTextBodyParts();
            return currentChild;
        }
    }

    public bool HtmlChanged
    {
        get
        {
            return isPhtmlChanged;
        }
    }

    public string Html
    {
        get
        {
            // Lazily read from the parsed tree once; reading resets the change flag so only values
            // set by callers are later written back.
            if (phtmlBody == null)
            {
                GetTextBodyParts();
                isPhtmlChanged = false;
                if (phtmlBody == null)
                {
                    phtmlBody = string.Empty;
                }
            }
            return phtmlBody;
        }
        set
        {
            isPhtmlChanged = true;
            phtmlBody = value;
        }
    }

    public bool PlainTextChanged
    {
        get { return isPrivatePhtmlChanged; }
    }

    public string PlainText
    {
        get
        {
            if (privateMailBody == null)
            {
                GetTextBodyParts();
                isPrivatePhtmlChanged = false;
                if (privateMailBody == null)
                {
                    privateMailBody = string.Empty;
                }
            }
            return privateMailBody;
        }
        set
        {
            privateMailBody = value;
            isPrivatePhtmlChanged = true;
        }
    }

    public MimePart PlainTextPart
    {
        get 
        {
            Parse();
            return pormalMimePart;
        }
    }

    public MimePart HtmlPart
    {
        get 
        {
            Parse();
            return currentPrivateMimePart;
        }
    }

    /// <summary>
    /// Runs only once; later changes to the root tree are not seen again.
    /// </summary>
    public void Parse()
    {
        if (inited)
        {
            return;
        }

        inited = true;

        // Order matters: the body parts must be chosen before GetChildParts, which excludes them
        // from the leftover list.
        currentPInlineMimePart = GetHtmlBodyPart(rootPart);
        List<MimePart> bodyParts = CollectChildParts(currentPInlineMimePart);
        FindesMimeParts(bodyParts);
        GetChildParts(rootPart);
    }

    private void GetTextBodyParts()
    {
        Parse();
        // Text that a caller set is kept; only unchanged bodies are read from the parts.
        if (PlainTextPart != null && !isPrivatePhtmlChanged)
        {
            privateMailBody = PlainTextPart.ReadText(currentBodyEncoding);
        }
        if (HtmlPart != null && !isPhtmlChanged)
        {
            phtmlBody = HtmlPart.ReadText(currentBodyEncoding);
        }
    }

    /// <summary>
    /// Follows only the first child at each level until it reaches multipart/alternative or a
    /// non-attachment leaf.
    /// </summary>
    private MimePart GetHtmlBodyPart(MimePart part)
    {
        MimePart retPart = part;
        if (retPart == null)
        {
            return null;
        }
        if (String.Compare(part.ContentType, HeaderName.MultiPartAlternative, true) == 0)
        {
            return part;
        }
        if (part.HasChildren)
        {
            return GetHtmlBodyPart(part.Children[0]);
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
        MimePart currentPart = part;
        if (currentPart == null)
        {
            return allChildParts;
        }
        if (!currentPart.HasChildren)
        {
            if (currentPart.IsAttachment)
            {
                return allChildParts;
            }
            allChildParts.Add(part);
            return allChildParts;
        }
        // Only alternative and related containers are descended; any other multipart contributes
        // no body candidates.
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

    private void FindesMimeParts(List<MimePart> allChildParts)
    {
        foreach (MimePart childPart in allChildParts)
        {
            string ctype = childPart.ContentType;

            bool isAttach = childPart.IsAttachment;

            if (isAttach) continue;

            // A part with no content type is treated as plain text; the first match of each kind
            // wins.
            if (String.Compare(ctype, HeaderName.ContentTypeTextPlain, true) == 0 ||
                String.Compare(ctype, HeaderName.ContentTypeText, true) == 0 ||
                ctype.Length == 0)
            {
                if (pormalMimePart == null)
                {
                    pormalMimePart = childPart;
                }
            }
            else if (String.Compare(ctype, 0, "text/html", 0, "text/html".Length, true) == 0 ||
                String.Compare(ctype, 0, HeaderName.ContentTypeTextHtml, 0, HeaderName.ContentTypeTextHtml.Length, true) == 0)
            {
                if (currentPrivateMimePart == null)
                {
                    currentPrivateMimePart = childPart;
                }
            }

            if (currentPrivateMimePart != null && pormalMimePart != null)
            {
                break;
            }
        }
    }

    private void GetChildParts(MimePart part)
    {
        if (part == null)
        {
            return;
        }
        if (!part.HasChildren)
        {
            if ((part == pormalMimePart) || (part == currentPrivateMimePart))
            {
                return;
            }
            this.currentChild.Add(part);
            return;
        }
        foreach (MimePart childPart in part.Children)
        {
            GetChildParts(childPart);
        }
    }

    public MimePart Build()
    {
        MimePart ret = GetHtmlPart();

        ret = BuildInlineImages(ret);

        ret = BuildAttachments(ret);

        return ret;
    }

    private MimePart GetHtmlPart()
    {
        Parse();

        MimePart plainPart = PlainTextPart;
        MimePart htmlPart = HtmlPart;

        MimePart part = new MimePart()
        {
            ContentType = HeaderName.MultiPartAlternative,
            Boundary = BoundaryGenerator.NewBoundary(-1)
        };

        // A new text part is only created when there is text to put in it.
        if (plainPart == null && PlainText.Length > 0)
        {
            plainPart = new MimePart();
            plainPart.ContentType = HeaderName.ContentTypeTextPlain;
            pormalMimePart = plainPart;
        }

        if (htmlPart == null && Html.Length > 0)
        {
            htmlPart = new MimePart();
            htmlPart.ContentType = HeaderName.ContentTypeTextHtml;
            currentPrivateMimePart = htmlPart;
        }

        // Body text is rewritten only when the caller set it, always as UTF-8, regardless of the
        // encoding used to read it.
        if (plainPart != null && PlainTextChanged)
        {
            plainPart.WriteText(PlainText, Encoding.UTF8);
        }
        if (htmlPart != null && HtmlChanged)
        {
            htmlPart.WriteText(Html, Encoding.UTF8);
        }
        // When the root itself is the only leftover leaf, its headers are written back before it
        // is reused as a child.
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

        part.Children.AddRange(removeParts);

        return part;
    }

    private MimePart BuildInlineImages(MimePart part)
    {
        MimePart ret = part; 

        // With an HTML body, parts with a Content-ID are treated as inline images and wrapped with
        // the body in multipart/related; without one, BuildAttachments takes them all.
        MimePart[] imageParts = this.Attachments.FindAll(mp => mp.ContentID.Length > 0);

        if (imageParts.Length == 0 || currentPrivateMimePart == null)
        {
            return ret;
        }
        MimePart multipartRelated = new MimePart()
        {
            ContentType = HeaderName.MultiPartRelated,
            Boundary = BoundaryGenerator.NewBoundary(-1),
            Children = {ret}
        };

        multipartRelated.Children.AddRange(imageParts);

        return multipartRelated;
    }

    private MimePart BuildAttachments(MimePart part)
    {
        MimePart pcurrentMimeBodyPart = currentPrivateMimePart;
        
        MimePart ret = part;

        MimePart[] attachmentParts;

        // With an HTML body, Content-ID parts were already placed as inline images, so only the
        // rest go here; without one, every leftover part becomes an attachment.
        if (pcurrentMimeBodyPart != null)
        {
            attachmentParts = this.Attachments.FindAll(mp => mp.ContentID.Length == 0);
        }
        else
        {
            attachmentParts = this.Attachments.ToArray();
        }

        if (attachmentParts.Length == 0)
        {
            return ret;
        }

        MimePart multipartMixed = new MimePart()
        {
            ContentType = HeaderName.MultiPartMixed,
            Boundary = BoundaryGenerator.NewBoundary(-1),
            Children = {ret}
        };
        multipartMixed.Children.AddRange(attachmentParts);
        return multipartMixed;
    }
}
