/*
 * Rewrites the top-level header block of a MIME byte buffer so that folded headers are normalized,
 * leaving the body bytes untouched. Fix first calls ReadMimeHeaders, which splits the block into
 * headers, each spanning its folded continuation lines. ReadMimeHeaders also records the block's
 * byte length in _headerLength, and Fix depends on that field being set by that call. Each header
 * then goes through TryFixHeader. Fix returns a new buffer only when at least one header changed,
 * and null otherwise.
 */
namespace DkimOutboundAgent
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using JalvaRia.Net.Data;

    public class FixWrappedHeaders
    {
        private const byte CR = 13;
        private const byte LF = 10;
        private static readonly string CRLF = EmbeddedStrings.GetString(4824);
        private static readonly string SP_HT = EmbeddedStrings.GetString(4805);

        /// <summary>
        /// Byte length of the header block found by the last ReadMimeHeaders call, ending just
        /// after the line break of the last accepted header; 0 when no header was accepted.
        /// </summary>
        private int _headerLength;

        public byte[] Fix(byte[] input)
        {
            if (input == null || input.Length == 0)
            {
                return null;
            }

            IEnumerable<byte[]> headers = this.ReadMimeHeaders(input);
            // Zero means the input has no LF or its first line lacks a colon, so there is nothing
            // to rewrite.
            if (this._headerLength == 0)
            {
                return null;
            }

            bool foundMultiLineHeaders = false;
            MemoryStream memoryStream = new MemoryStream();
            foreach (byte[] header in headers)
            {
                byte[] fixedHeader;
                if (this.TryFixHeader(header, out fixedHeader))
                {
                    memoryStream.Write(fixedHeader, 0, fixedHeader.Length);
                    foundMultiLineHeaders = true;
                }
                else
                {
                    memoryStream.Write(header, 0, header.Length);
                }
            }

            if (foundMultiLineHeaders == false)
            {
                return null;
            }

            byte[] headerBytes = memoryStream.ToArray();
            // The body is everything after the header block, including the blank separator line.
            // Example: 500 input bytes whose 120 header bytes are rewritten as 110 give 110 + 380
            // = 490 output bytes.
            int bodyLength = input.Length - this._headerLength;
            byte[] fixedInput = new byte[headerBytes.Length + bodyLength];
            Buffer.BlockCopy(headerBytes, 0, fixedInput, 0, headerBytes.Length);
            Buffer.BlockCopy(input, this._headerLength, fixedInput, headerBytes.Length, bodyLength);
            return fixedInput;
        }

        private IEnumerable<byte[]> ReadMimeHeaders(byte[] input)
        {
            BytesReader reader = input;
            BytesReader startOfLine = reader.Copy();
            BytesReader endOfLine = reader.Copy();
            BytesReader endOfHeaders = null;
            List<byte[]> mimeHeaders = new List<byte[]>();

            // Each pass moves past the next LF. A following line that starts with a space or tab
            // extends the current header, so currentHeader can span several physical lines.
            while ((endOfLine = endOfLine.IndexOf('\n')) != null)
            {
                endOfLine++;

                // First character in string is a tab or a space, then treat this line as a continuation of the last line
                // by jumping to the next line
                if (endOfLine.Value == ' ' || endOfLine.Value == '\t')
                {
                    continue;
                }

                byte[] currentHeader = new byte[endOfLine - startOfLine];
                startOfLine.Read(currentHeader, 0, currentHeader.Length);

                // A line without a colon ends the scan and is not counted in the header block.
                if (!ArrayHelpers.Contains(currentHeader, (byte)':'))
                {
                    break;
                }
                mimeHeaders.Add(currentHeader);

                endOfHeaders = endOfLine.Copy();

                // jump to end of line, but detect DATA followed by (CR)LF(CR)LF
                startOfLine = endOfLine.Copy();
                // The scan stops when the next line is empty (CR LF or a bare LF) or the input
                // ends; a CR not followed by LF is taken as the start of another header line.
                if (startOfLine.Value == CR)
                {
                    startOfLine++;
                    if (startOfLine.Value != LF && !startOfLine.Eof)
                    {
                        continue;
                    }
                }

                if (startOfLine.Eof)
                {
                    break;
                }
                if (startOfLine.Value != LF)
                {
                    continue;
                }

                break;
            }

            this._headerLength = endOfHeaders == null ? 0 : endOfHeaders - reader;
            return mimeHeaders;
        }

        private bool TryFixHeader(byte[] header, out byte[] fixedHeader)
        {
            fixedHeader = null;

            string mime = Encoding.UTF8.GetString(header);
            int index = mime.IndexOf(':');
            if (index == -1)
            {
                return false;
            }

            string name = mime.Substring(0, index);
            // Splitting on LF gives one entry per physical line of a folded header. Trailing CRLF
            // characters are trimmed from each entry, and entries that are empty after also
            // trimming SP_HT are dropped.
            string[] lines = mime.Substring(index + 1).Split('\n');
            StringBuilder sb = new StringBuilder();
            sb.Append(name);
            sb.Append(':');

            bool first = true, foundIllegalFormat = false;
            foreach (string line in lines)
            {
                string lineWithNoTrailingSpaces = line.TrimEnd(CRLF.ToCharArray());
                string lineWithNoLeadingSpaces = lineWithNoTrailingSpaces.TrimStart(SP_HT.ToCharArray());

                if (lineWithNoLeadingSpaces.Length != 0)
                {
                    // The first non-empty line goes after the colon with a single space, with its
                    // leading SP_HT characters removed; a tab at its start marks the header as
                    // changed. Later lines keep their leading whitespace, so they stay folded.
                    if (first)
                    {
                        sb.Append(' ');
                        if (lineWithNoTrailingSpaces[0] == '\t')
                        {
                            foundIllegalFormat = true;
                        }
                        sb.Append(lineWithNoLeadingSpaces);
                        first = false;
                    }
                    else
                    {
                        sb.Append(lineWithNoTrailingSpaces);
                    }

                    sb.Append(CRLF);
                }
            }

            // CRLF is appended when the rebuilt text does not already end in LF, as happens when
            // every value line was empty.
            if (sb[sb.Length - 1] != '\n')
            {
                sb.Append(CRLF);
            }

            // Otherwise a change is detected by length alone. For example, a 30-character header
            // rebuilt as 28 characters counts as changed, while a rewrite of equal length is
            // reported as unchanged.
            if (!foundIllegalFormat)
            {
                foundIllegalFormat = sb.Length != mime.Length;
            }

            if (!foundIllegalFormat)
            {
                return false;
            }

            fixedHeader = Encoding.UTF8.GetBytes(sb.ToString());
            return true;
        }
    }
}
