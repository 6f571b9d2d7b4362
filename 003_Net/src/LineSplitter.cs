using System;
using JalvaRia.Net.Data;

/// <summary>
/// Splits the first line off a reader: Remainder is that line, and LineEnd points at the line
/// break.
/// </summary>
internal class LineSplitter
{
    private BytesReader filedata;
    private BytesReader _new_line_pos;
    private BytesReader _line;

    public BytesReader Source
    {
        get
        {
            return this.filedata;
        }
    }

    public BytesReader LineEnd
    {
        get
        {
            return this._new_line_pos;
        }
    }

    public BytesReader Remainder
    {
        get
        {
            return this._line;
        }
    }

    public LineSplitter(BytesReader dataR)
    {
        filedata = dataR;
        this.Parsenext();

    }

    private void Parsenext()
    {
        BytesReader tempRead = filedata.Copy();

        // Finds each LF in turn; after ++ the two bytes that follow are looked at.
        while ((tempRead = tempRead.IndexOf((char)10)) != null)
        {
            ++tempRead;

            byte[] buffer = new byte[2];

            int len = tempRead.Read(buffer, 0, 2);
            // An LF followed by CRLF means a blank line comes next, so the split point is at that
            // CR.
            if (buffer[0] == 13 && buffer[1] == 10)
            {
                _new_line_pos = tempRead;
                break;
            }
            // An LF followed by another LF moves back over the byte read after it, so the split
            // point is just past the second LF, also when nothing or a zero byte follows it.
            if (buffer[0] == 10)
            {
                _new_line_pos = tempRead;
                if (len == 2)
                {
                    _new_line_pos--;
                }
                break;
            }
        }

        // With no match, the whole unread data becomes Remainder, and LineEnd stays null.
        int dataLen = _new_line_pos != null ?
                            _new_line_pos - filedata :
                            filedata.Length;
        this._line = filedata.Copy(dataLen);
    }
}
