using System;
using JalvaRia.Net.Data;

/// <summary>
/// Splits a message or part at the blank line after its headers: Headers is the header block, and
/// Body starts after the blank line.
/// </summary>
internal class HeaderBodySplitter
{
    private BytesReader filedata;
    private BytesReader bodyStart;
    private BytesReader headerBlock;

    public BytesReader Source
    {
        get
        {
            return this.filedata;
        }
    }

    public BytesReader Body
    {
        get
        {
            return this.bodyStart;
        }
    }

    public BytesReader Headers
    {
        get
        {
            return this.headerBlock;
        }
    }

    public HeaderBodySplitter(BytesReader dataR)
    {
        filedata = dataR;
        this.Split();

    }

    private void Split()
    {
        BytesReader tempRead = filedata.Copy();

        // Finds each LF in turn; after ++ the two bytes that follow are looked at.
        while ((tempRead = tempRead.IndexOf(StringTrimer.LF)) != null)
        {
            ++tempRead;

            byte[] buffer = new byte[2];

            int len = tempRead.Read(buffer, 0, 2);
            // An LF followed by CRLF means a blank line comes next, so the split point is at that
            // CR.
            if (buffer[0] == BytesTrimer.CR && buffer[1] == BytesTrimer.LF)
            {
                bodyStart = tempRead;
                break;
            }
            // An LF followed by another LF moves back over the byte read after it, so the split
            // point is just past the second LF, also when nothing or a zero byte follows it.
            if (buffer[0] == BytesTrimer.LF)
            {
                bodyStart = tempRead;
                if (len == 2)
                {
                    bodyStart--;
                }
                break;
            }
        }

        // With no match, the whole unread data becomes Headers, and Body stays null.
        int dataLen = bodyStart != null ?
                            bodyStart - filedata :
                            filedata.Length;
        this.headerBlock = filedata.Copy(dataLen);
    }
}
