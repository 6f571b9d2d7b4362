/*
 * Decodes and encodes mail header values made of encoded words, each a charset, a one-letter
 * method and a text between markers from StringTable, and folds or unfolds header lines to a
 * width. Decode unfolds the value, then walks it word by word, gathering the decoded bytes of
 * adjacent words in a MemoryStream and turning them into text only when the charset changes, plain
 * text appears, or the value ends. Encode either returns the value, emits one quoted-printable
 * word, or splits it into Base64 words sized by NeedsBase64's width rule and GetCharByteCount's
 * estimates. FoldHeaderValue calls UnfoldHeaderValue before re-breaking, so already folded input
 * is re-folded from one line.
 */
namespace JalvaRia.Net.Mail
{
    using System;
    using System.IO;
    using System.Text;
    using JalvaRia.Net.Data;

    /// <summary>
    /// All members are static and no state is shared between calls.
    /// </summary>
    public sealed class HeaderEncoder
    {
        /// <summary>
        /// Returns raw bytes rather than text so Decode can join the bytes of several words before
        /// converting them. 'B'/'b' selects Base64 and 'Q'/'q' selects quoted-printable; any other
        /// method yields the text's own bytes in the word's encoding.
        /// </summary>
        private static byte[] DecodeWordBytes(Encoding encoding, string method, string text)
        {
            TransferEncodingType transferEncoding = TransferEncodingType.Encoding8bit;
            // Only a one-character method is recognised; an empty or longer method stays 8bit.
            if (method.Length == 1)
            {
                if ((method[0] == 'B') || (method[0] == 'b'))
                {
                    transferEncoding = TransferEncodingType.EncodingBase64;
                }
                else if ((method[0] == 'Q') || (method[0] == 'q'))
                {
                    transferEncoding = TransferEncodingType.EncodingQuotedPrintable;
                }
            }
            if (transferEncoding == TransferEncodingType.EncodingQuotedPrintable)
            {
                QuotedPrintable printable = new QuotedPrintable(0, StringTable.bfd(0x2A53));
                return printable.Decode(text);
            }
            if (transferEncoding == TransferEncodingType.EncodingBase64)
            {
                Base64 base64 = new Base64(0, StringTable.bfd(0x2A53));
                return base64.Decode(text);
            }
            // Fallback for an unrecognised method: the text is taken as already being characters
            // of the word's charset.
            return encoding.GetBytes(text);
        }

        /// <summary>
        /// Single-word counterpart of DecodeWordBytes that returns a string; with an unrecognised
        /// method the text comes back unchanged instead of being converted.
        /// </summary>
        private static string DecodeWord(Encoding defaultEncoding, string charset, string method, string text)
        {
            TransferEncodingType transferEncoding = TransferEncodingType.Encoding8bit;
            if (method.Length == 1)
            {
                if ((method[0] == 'B') || (method[0] == 'b'))
                {
                    transferEncoding = TransferEncodingType.EncodingBase64;
                }
                else if ((method[0] == 'Q') || (method[0] == 'q'))
                {
                    transferEncoding = TransferEncodingType.EncodingQuotedPrintable;
                }
            }
            Encoding encoding = defaultEncoding;
            try
            {
                // Encoding.GetEncoding throws for an unknown or empty charset name; the empty
                // catch keeps defaultEncoding in that case.
                encoding = Encoding.GetEncoding(charset);
            }
            catch
            {
            }
            string s = text;
            if (transferEncoding == TransferEncodingType.EncodingQuotedPrintable)
            {
                QuotedPrintable printable = new QuotedPrintable(0, StringTable.bfd(0x2A2E));
                s = encoding.GetString(printable.Decode(text));
            }
            else if (transferEncoding == TransferEncodingType.EncodingBase64)
            {
                Base64 base64 = new Base64(0, StringTable.bfd(0x2A2E));
                s = encoding.GetString(base64.Decode(text));
            }
            return s;
        }

        /// <summary>
        /// Returns the characters between the StringTable.bfd(0x2BF0) marker and the next '?', or
        /// an empty string when the marker is missing or no '?' follows it.
        /// </summary>
        public static string DetectCharset(string value)
        {
            string charset = "";
            int index = value.IndexOf(StringTable.bfd(0x2BF0));
            if (index == -1)
            {
                return charset;
            }
            int startIndex = 0;
            index = value.IndexOf(StringTable.bfd(0x2BF0), startIndex);
            if (index == -1)
            {
                return charset;
            }
            // Skips past the marker so the charset starts at the first character after it.
            startIndex = index + StringTable.bfd(0x2BF0).Length;
            index = value.IndexOf('?', startIndex);
            if (index != -1)
            {
                charset = value.Substring(startIndex, index - startIndex);
            }
            return charset;
        }

        /// <summary>
        /// Words are unfolded without spaces only when the value has no encoded words at all.
        /// Adjacent encoded words that share a charset have their bytes gathered in one stream and
        /// decoded together, so a multibyte character split across two words still decodes.
        /// Whitespace between two encoded words is dropped, while plain text keeps the spaces
        /// around it.
        /// </summary>
        public static string Decode(string value, Encoding decodeEncoding)
        {
            // This flag is passed as leaveSpace, so lines are joined with single spaces when the
            // value has no start marker and with nothing between them when it has one.
            bool noEncodedWords = value.IndexOf(StringTable.bfd(0x2BED)) == -1;
            value = UnfoldHeaderValue(value, noEncodedWords);
            int startIndex = 0;
            int index = -1;
            StringBuilder builder = new StringBuilder();
            string lastCharset = "";
            MemoryStream stream = null;
            Encoding encoding = decodeEncoding;
            // Each pass handles the gap before one start marker, then parses that word's charset,
            // method and text.
            while ((index = value.IndexOf(StringTable.bfd(0x2BED), startIndex)) != -1)
            {
                string plainText = value.Substring(startIndex, index - startIndex);
                // A whitespace-only gap between words is dropped; a non-blank gap first flushes
                // the pending bytes so output order matches input order.
                if (plainText.Trim().Length > 0)
                {
                    if (stream != null)
                    {
                        builder.Append(encoding.GetString(stream.ToArray()));
                        stream.Close();
                        stream = null;
                    }
                    builder.Append(plainText);
                }
                int previousStart = index;
                // Skips the start marker; the charset runs from here to the next '?'.
                startIndex = index += StringTable.bfd(0x2BED).Length;
                index = value.IndexOf('?', startIndex);
                // A malformed word with no charset or method terminator stops the loop and rewinds
                // to its start, past the plain text already appended. The rest is then appended
                // as-is after the trailing trim.
                if (index == -1)
                {
                    startIndex = previousStart;
                    break;
                }
                string charset = value.Substring(startIndex, index - startIndex);
                startIndex = ++index;
                index = value.IndexOf('?', startIndex);
                if (index == -1)
                {
                    startIndex = previousStart;
                    break;
                }
                string encMethod = value.Substring(startIndex, index - startIndex);
                startIndex = ++index;
                // When no end marker follows, the word's text runs to the end of the value.
                index = value.IndexOf(StringTable.bfd(0x2BE0), startIndex);
                string encodedText = (index == -1) ? value.Substring(startIndex) : value.Substring(startIndex, index - startIndex);
                // The comparison is case-sensitive, so "UTF-8" followed by "utf-8" flushes the
                // first word's bytes on their own instead of joining them.
                if (((lastCharset.Length > 0) && (stream != null)) && (string.Compare(lastCharset, charset) != 0))
                {
                    builder.Append(encoding.GetString(stream.ToArray()));
                    stream.Close();
                    stream = null;
                }
                try
                {
                    // If the charset is unknown, the encoding from the previous word, or
                    // decodeEncoding for the first word, stays in use.
                    encoding = Encoding.GetEncoding(charset);
                }
                catch
                {
                }
                lastCharset = charset;
                if (stream == null)
                {
                    stream = new MemoryStream();
                }
                // Bytes are only buffered here; they become text at the next flush, which uses the
                // encoding current at that time.
                byte[] buffer = DecodeWordBytes(encoding, encMethod, encodedText);
                stream.Write(buffer, 0, buffer.Length);
                // A word without an end marker consumed the rest of the value, so nothing is left
                // for the trailing-text step.
                if (index == -1)
                {
                    startIndex = value.Length;
                    break;
                }
                startIndex = index += StringTable.bfd(0x2BE0).Length;
            }
            // Flushes the last run of words with the encoding of the last word read.
            if (stream != null)
            {
                builder.Append(encoding.GetString(stream.ToArray()));
                stream.Close();
                stream = null;
            }
            // Trailing plain text loses its trailing whitespace and is dropped when blank.
            if ((value.Length - startIndex) > 0)
            {
                string rest = value.Substring(startIndex).TrimEnd();
                if (rest.Trim().Length > 0)
                {
                    builder.Append(rest);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Estimates how many bytes a UTF-16 char takes. Outside UTF-8, chars below 0xFF count 1
        /// and everything else, 0xFF included, counts 2. For UTF-8, up to 0x7F counts 1 and up to
        /// 0x7FF counts 2; every other char value, including each half of a surrogate pair, counts
        /// 3.
        /// </summary>
        private static int GetCharByteCount(char value, bool isUtf8)
        {
            if (!isUtf8)
            {
                if (value < '\x00ff')
                {
                    return 1;
                }
                return 2;
            }
            if (value <= '\x007f')
            {
                return 1;
            }
            if (value <= '\x07ff')
            {
                return 2;
            }
            if (value <= '\xffff')
            {
                return 3;
            }
            return 4;
        }

        /// <summary>
        /// An unknown charset name falls back to UTF-8 before delegating to the Encoding overload.
        /// </summary>
        public static string Encode(string value, int headerNameLength, int numberToBreak, string charset, HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
        {
            Encoding encoding = Encoding.UTF8;
            try
            {
                encoding = Encoding.GetEncoding(charset);
            }
            catch
            {
            }
            return Encode(value, headerNameLength, numberToBreak, encoding, encodingType);
        }

        /// <summary>
        /// EncodingAuto picks Base64 when NeedsBase64 says so and quoted-printable otherwise;
        /// EncodingNone and any other unhandled type return the value unchanged.
        /// </summary>
        public static string Encode(string value, int headerNameLength, int numberToBreak, Encoding encoding, HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto)
        {
            HeaderEncodingType selectedType = encodingType;
            if (selectedType == HeaderEncodingType.EncodingAuto)
            {
                bool useBase64 = NeedsBase64(value, encoding, headerNameLength, numberToBreak);
                selectedType = useBase64 ? HeaderEncodingType.EncodingBase64 : HeaderEncodingType.EncodingQuotedPrintable;
            }
            if (selectedType == HeaderEncodingType.EncodingNone)
            {
                return value;
            }
            if (selectedType == HeaderEncodingType.EncodingQuotedPrintable)
            {
                return EncodeQuotedPrintableWord(value, headerNameLength, numberToBreak, encoding);
            }
            if (selectedType == HeaderEncodingType.EncodingBase64)
            {
                return EncodeBase64Words(value, headerNameLength, numberToBreak, encoding);
            }
            return value;
        }

        /// <summary>
        /// With numberToBreak above zero the value is cut into chunks whose Base64 length stays
        /// under a per-line budget, each wrapped as its own word; otherwise the whole value becomes
        /// one word.
        /// </summary>
        private static string EncodeBase64Words(string value, int headerNameLength, int numberToBreak, Encoding encoding)
        {
            Base64 base64 = new Base64(0, StringTable.bfd(0x2BCA));
            string headerName = encoding.HeaderName;
            // Selects UTF-8 byte estimates when the encoding's header name matches
            // StringTable.bfd(0x2BC2), ignoring case.
            bool isUtf8 = string.Compare(headerName, StringTable.bfd(0x2BC2), true) == 0;
            if (numberToBreak > 0)
            {
                int lineOffset = headerNameLength;
                int startIndex = 0;
                int position = 0;
                int byteCount = 0;
                StringBuilder builder = new StringBuilder();
                // The first line's budget also subtracts headerNameLength because that line
                // carries the header name; the budget never drops below 12 characters.
                int maxLength = (((numberToBreak - lineOffset) - headerName.Length) - StringTable.bfd(0x2BA8).Length) - 4;
                if (maxLength <= 12)
                {
                    maxLength = 12;
                }
                while (position < value.Length)
                {
                    int charBytes = GetCharByteCount(value[position], isUtf8);
                    int totalBytes = charBytes + byteCount;
                    // Base64 length is 4*n/3 rounded up to a multiple of 4: for 5 bytes, 20/3 = 6
                    // with remainder 2, so 6 + 2 = 8.
                    int remainder = (totalBytes * 4) % 3;
                    // A char joins the current chunk only while the estimate stays strictly below
                    // the budget.
                    if ((((totalBytes * 4) / 3) + ((remainder > 0) ? (4 - remainder) : 0)) < maxLength)
                    {
                        position++;
                        byteCount += charBytes;
                    }
                    else
                    {
                        // After the first word, lines no longer carry the header name, so the
                        // budget is recomputed once with a zero offset and becomes larger.
                        if (lineOffset > 0)
                        {
                            lineOffset = 0;
                            maxLength = (((numberToBreak - lineOffset) - headerName.Length) - StringTable.bfd(0x2BA8).Length) - 4;
                            if (maxLength <= 12)
                            {
                                maxLength = 12;
                            }
                        }
                        // A surrogate pair stays in one word: the chunk ends before its high half.
                        if (position - 1 > startIndex && char.IsHighSurrogate(value[position - 1]))
                        {
                            position--;
                        }
                        builder.Append(StringTable.bfd(0x2BA3));
                        builder.Append(headerName);
                        builder.Append(StringTable.bfd(0x2BA6));
                        // The chunk covers startIndex up to, but not including, position.
                        byte[] chunkBytes = encoding.GetBytes(value.Substring(startIndex, position - startIndex));
                        builder.Append(base64.Encode(chunkBytes, 0, chunkBytes.Length));
                        builder.Append(StringTable.bfd(0x2B9F));
                        byteCount = 0;
                        startIndex = position;
                        position++;
                        if (startIndex < value.Length)
                        {
                            // The separator is written only when more text follows, so no
                            // separator trails the last word.
                            builder.Append(StringTable.bfd(0x2B97));
                        }
                    }
                }
                // Emits whatever is left after the loop as the final word.
                if (startIndex < value.Length)
                {
                    builder.Append(StringTable.bfd(0x2BA3));
                    builder.Append(headerName);
                    builder.Append(StringTable.bfd(0x2BA6));
                    byte[] lastBytes = encoding.GetBytes(value.Substring(startIndex, value.Length - startIndex));
                    builder.Append(base64.Encode(lastBytes, 0, lastBytes.Length));
                    builder.Append(StringTable.bfd(0x2B9F));
                }
                return builder.ToString();
            }
            byte[] buffer = encoding.GetBytes(value);
            return string.Format(StringTable.bfd(0x2BBE), headerName, base64.Encode(buffer, 0, -1));
        }

        /// <summary>
        /// Produces exactly one quoted-printable word without splitting by line width. Spaces
        /// (0x20) become underscores (0x5F) before encoding, as the Q form of RFC 2047 expects.
        /// </summary>
        private static string EncodeQuotedPrintableWord(string value, int headerNameLength, int numberToBreak, Encoding encoding)
        {
            byte[] bytes = encoding.GetBytes(value);
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == 0x20)
                {
                    bytes[i] = 0x5f;
                }
            }
            string headerName = encoding.HeaderName;
            QuotedPrintable printable = new QuotedPrintable(0, StringTable.bfd(0x2B89));
            return string.Format(StringTable.bfd(0x2B83), headerName, printable.Encode(bytes, 0, -1));
        }

        /// <summary>
        /// Base64 is chosen when header name plus value reach the break width, since only the
        /// Base64 path splits into several words. It is also chosen when the byte count differs
        /// from the char count, or when any byte lies outside printable ASCII 0x20–0x7E. For
        /// example, "café" in UTF-8 has 4 chars but 5 bytes, so it gets Base64.
        /// </summary>
        private static bool NeedsBase64(string value, Encoding encoding, int headerNameLength, int numberToBreak)
        {
            if ((numberToBreak > 0) && ((headerNameLength + value.Length) >= numberToBreak))
            {
                return true;
            }
            byte[] buffer = encoding.GetBytes(value);
            if (value.Length != buffer.Length)
            {
                return true;
            }
            int index = 0;
            int length = buffer.Length;
            while (index < length)
            {
                byte current = buffer[index];
                if ((current < 0x20) || (current > 0x7e))
                {
                    return true;
                }
                index++;
            }
            return false;
        }

        /// <summary>
        /// A value without '\n' is only trimmed. Otherwise each line is trimmed and joined, with
        /// one space between lines when leaveSpace is set. A whitespace-only line survives the
        /// split as an empty string, so it leaves two adjacent spaces.
        /// </summary>
        public static string UnfoldHeaderValue(string value, bool leaveSpace = true)
        {
            if (value.IndexOf('\n') == -1)
            {
                return value.Trim();
            }
            string[] lines = value.Split(StringTable.bfd(0x2B7D).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            StringBuilder builder = new StringBuilder(value.Length + 1);
            for (int j = 0; j < lines.Length; j++)
            {
                string line = lines[j].Trim();
                builder.Append(line);
                if (leaveSpace && (j < (lines.Length - 1)))
                {
                    builder.Append(' ');
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Throws ArgumentException when the header name alone fills the width. A single-line value
        /// that is strictly shorter than the remaining width is returned unchanged; the default
        /// width is 0x48 (72).
        /// </summary>
        public static string FoldHeaderValue(string value, int headerNameLength, int numberToBreak = 0x48, char[] breaker = null)
        {
            if (headerNameLength >= numberToBreak)
            {
                throw new ArgumentException(StringTable.bfd(0x2B74));
            }
            if ((value.IndexOf('\n') == -1) && ((value.Length + headerNameLength) < numberToBreak))
            {
                return value;
            }
            if (breaker == null)
            {
                breaker = StringTable.bfd(0x2B3A).ToCharArray();
            }
            // The appended terminator gives the last word a breaker to end on, so the loop also
            // emits it.
            value = UnfoldHeaderValue(value, true) + StringTable.bfd(0x2B39);
            int startIndex = 0;
            int index = -1;
            int lineLength = headerNameLength;
            StringBuilder builder = new StringBuilder();
            while ((index = value.IndexOfAny(breaker, startIndex)) != -1)
            {
                // Including the breaker keeps it at the end of its part rather than at the start
                // of the next one.
                index++;
                string part = value.Substring(startIndex, index - startIndex);
                // The first part is never moved to a new line, and a part longer than the width
                // stays whole on its own line.
                if (((lineLength + part.Length) > numberToBreak) && (builder.Length > 0))
                {
                    // Whitespace before a fold is dropped; a part that stays on the line keeps
                    // its trailing space, so words are still separated.
                    builder.Length = builder.ToString().TrimEnd().Length;
                    builder.Append(StringTable.bfd(0x2B32));
                    // The new line's length starts at zero; the fold text itself is not counted.
                    lineLength = 0;
                }
                builder.Append(part);
                lineLength += part.Length;
                startIndex = index;
            }
            // Strips the terminator and any trailing characters from the StringTable.bfd(0x2B36)
            // set.
            return builder.ToString().TrimEnd(StringTable.bfd(0x2B36).ToCharArray());
        }
    }
}
