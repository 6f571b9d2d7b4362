/*
 * Holds one mail address as a display name and an address string, filled either directly or by
 * parsing a combined header form. The Name and Address setters normalise every value by trimming
 * and unwrapping, and the Address setter may also pull a name out of a comment. Domain is derived
 * lazily from the address and recomputed after each change. ToEncodedString renders the pair for a
 * header through HeaderEncoder. Static helpers split addresses at the last '@', compare domains
 * and strip parenthesised comments.
 */
namespace JalvaRia.Net.Mail
{
    using System;
    using System.Text;

    public sealed class MailAddress
    {
        /// <summary>
        /// A null value marks the cached domain as stale; the Address setter sets it to null and
        /// the Domain getter rebuilds it.
        /// </summary>
        private string domainValue = "";
        private string addressValue = "";
        private string nameValue = "";
        /// <summary>
        /// Both trim sets are filled by the static constructor before any instance is created.
        /// </summary>
        private static char[] NameTrimChars;
        private static char[] AddressTrimChars;

        public MailAddress()
        {
        }

        /// <summary>
        /// Name is set before Address so that an explicit name wins: SplitAddressComment only fills
        /// the name while it is still empty.
        /// </summary>
        public MailAddress(string name, string address)
        {
            this.Name = name;
            this.Address = address;
        }

        /// <summary>
        /// Splits at the last StringTable.bfd(0x2B8B) marker. The part after it, cut at the first
        /// '&gt;', becomes the address, and the part before it becomes the name. Without the
        /// marker, a string lacking '@' becomes both the name and the address.
        /// </summary>
        public MailAddress(string address)
        {
            this.domainValue = "";
            this.addressValue = "";
            this.nameValue = "";
            string addressPart = "";
            string name = "";
            int index = address.LastIndexOf(StringTable.bfd(0x2B8B));
            if (index != -1)
            {
                addressPart = address.Substring(index + 1);
                name = address.Substring(0, index);
                // The prefix test ignores case; on a match, all characters of that set are trimmed
                // from both ends of the name.
                if (string.Compare(name, 0, StringTable.bfd(0x2B8C), 0, StringTable.bfd(0x2B8C).Length, true) == 0)
                {
                    name = name.Trim(StringTable.bfd(0x2B8C).ToCharArray());
                }
                index = addressPart.IndexOf('>');
                if (index != -1)
                {
                    addressPart = addressPart.Substring(0, index);
                }
            }
            else
            {
                addressPart = address;
                if (addressPart.IndexOf('@') == -1)
                {
                    name = addressPart;
                    name = name.Trim(StringTable.bfd(0x2B8C).ToCharArray());
                }
            }
            this.Name = name;
            this.Address = addressPart;
        }

        /// <summary>
        /// Takes the text after the last '@', or an empty string when the address has none.
        /// </summary>
        public string Domain
        {
            get
            {
                if (this.domainValue == null)
                {
                    this.domainValue = string.Empty;
                    int index = this.addressValue.LastIndexOf('@');
                    if (index != -1)
                    {
                        this.domainValue = this.addressValue.Substring(index + 1);
                    }
                }
                return this.domainValue;
            }
        }

        public string Address
        {
            get
            {
                return this.addressValue;
            }
            // Null becomes an empty string. The order of the steps is trim, split off a comment,
            // strip the StringTable.bfd(0x2B70) characters when the value starts and ends with a
            // single quote, then invalidate the cached domain.
            set
            {
                if (value == null)
                {
                    this.addressValue = string.Empty;
                }
                else
                {
                    this.addressValue = value.Trim(AddressTrimChars);
                }
                this.SplitAddressComment();
                if (((this.addressValue.Length >= 2) && (this.addressValue[0] == '\'')) && (this.addressValue[this.addressValue.Length - 1] == '\''))
                {
                    this.addressValue = this.addressValue.Trim(StringTable.bfd(0x2B70).ToCharArray());
                }
                this.domainValue = null;
            }
        }

        /// <summary>
        /// Splits the address at the first character of the StringTable.bfd(0x2B3F) set. The half
        /// before it is taken as the address when it holds '@' or when the half after it holds '(';
        /// otherwise the halves swap roles. An empty address half leaves the address unchanged, and
        /// the name half is used only when no name is set yet.
        /// </summary>
        private void SplitAddressComment()
        {
            int index = this.addressValue.IndexOfAny(StringTable.bfd(0x2B3F).ToCharArray());
            if (index != -1)
            {
                string before = this.addressValue.Substring(0, index).Trim(AddressTrimChars);
                string after = this.addressValue.Substring(index).Trim(AddressTrimChars);
                bool addressFirst = (before.IndexOf('@') != -1) || (after.IndexOf('(') != -1);
                string addressPart = addressFirst ? before : after;
                string namePart = addressFirst ? after : before;
                if (addressPart.Length > 0)
                {
                    this.addressValue = addressPart;
                }
                if ((namePart.Length > 0) && (this.nameValue.Length == 0))
                {
                    this.nameValue = namePart;
                }
            }
        }

        public string Name
        {
            get
            {
                return this.nameValue;
            }
            // Null becomes an empty string; a name still wrapped in '<' and '>' after trimming
            // loses those wrapping characters.
            set
            {
                if (value == null)
                {
                    this.nameValue = string.Empty;
                }
                else
                {
                    this.nameValue = value.Trim(NameTrimChars);
                }
                if (((this.nameValue.Length > 0) && (this.nameValue[0] == '<')) && (this.nameValue[this.nameValue.Length - 1] == '>'))
                {
                    this.nameValue = this.nameValue.Trim(StringTable.bfd(0x2B2B).ToCharArray());
                }
            }
        }

        public bool IsEmpty
        {
            get
            {
                return ((this.nameValue.Length == 0) && (this.addressValue.Length == 0));
            }
        }

        /// <summary>
        /// Formats without any header encoding, using a different format string when there is no
        /// name.
        /// </summary>
        public override string ToString()
        {
            if (this.nameValue.Length == 0)
            {
                return string.Format(StringTable.bfd(0x2B19), this.addressValue);
            }
            return string.Format(StringTable.bfd(0x2B2D), this.nameValue, this.addressValue);
        }

        public string ToWrappedAddress()
        {
            if (this.addressValue.Length == 0)
            {
                return string.Empty;
            }
            return string.Format(StringTable.bfd(0x2B11), this.addressValue);
        }

        /// <summary>
        /// An instance with neither name nor address yields an empty string instead of a formatted
        /// one.
        /// </summary>
        public string ToEncodedStringIgnoreEmpty(HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, string charset = "utf-8")
        {
            if (this.IsEmpty)
            {
                return string.Empty;
            }
            return this.ToEncodedString(encodingType, charset);
        }

        /// <summary>
        /// Only the name is encoded, and numberToBreak 0 keeps a Base64 name as one word; the
        /// address is inserted as it stands.
        /// </summary>
        public string ToEncodedString(HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto, string charset = "utf-8")
        {
            if (this.nameValue.Length == 0)
            {
                return string.Format(StringTable.bfd(0x24FB), this.addressValue);
            }
            return string.Format(StringTable.bfd(0x2B0F), HeaderEncoder.Encode(this.nameValue, 0, 0, charset, encodingType), this.addressValue);
        }

        /// <summary>
        /// Copies the text outside parenthesised comments, with nested levels tracked by
        /// FindCommentEnd, and trims the result. Input without '(' comes back untouched and
        /// untrimmed. An unclosed comment returns the whole original string, including any comments
        /// already passed.
        /// </summary>
        public static string RemoveCommentsInMailAddress(string s)
        {
            StringBuilder builder = null;
            int startIndex = 0;
            int openIndex = -1;
            while ((openIndex = s.IndexOf('(', startIndex)) != -1)
            {
                if (builder == null)
                {
                    builder = new StringBuilder();
                }
                builder.Append(s.Substring(startIndex, openIndex - startIndex));
                startIndex = openIndex + 1;
                int commentEnd = FindCommentEnd(ref s, startIndex);
                if (commentEnd == -1)
                {
                    return s;
                }
                startIndex = commentEnd;
            }
            if (startIndex == 0)
            {
                return s;
            }
            if (startIndex < s.Length)
            {
                builder.Append(s.Substring(startIndex));
            }
            return builder.ToString().Trim();
        }

        public static string GetDomainOfAddress(string s)
        {
            if (s != null)
            {
                int at = s.LastIndexOf('@');
                if (at != -1)
                {
                    return s.Substring(at + 1);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Unlike GetDomainOfAddress, a string without '@' is returned whole, treated as a bare
        /// domain.
        /// </summary>
        public static string GetDomainOrAddressDomain(string s)
        {
            if (s != null)
            {
                int at = s.LastIndexOf('@');
                if (at != -1)
                {
                    return s.Substring(at + 1);
                }
                return s;
            }
            return string.Empty;
        }

        public static string GetLocalPart(string s)
        {
            if (s != null)
            {
                int at = s.LastIndexOf('@');
                if (at != -1)
                {
                    return s.Substring(0, at);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Compares case-insensitively and on label boundaries. Parent "example.com" matches child
        /// "mail.example.com" because the char at 16-11-1 = 4 is '.'. It does not match
        /// "badexample.com", whose char at 14-11-1 = 2 is 'd'. A child no longer than the parent
        /// matches only when the two are equal.
        /// </summary>
        public static bool IsParentDomainOf(string parent, string child)
        {
            if (child != null)
            {
                if (((parent == null) || (child.Length == 0)) || (parent.Length == 0))
                {
                    return false;
                }
                if (child.Length <= parent.Length)
                {
                    return (string.Compare(child, parent, true) == 0);
                }
                if (child[(child.Length - parent.Length) - 1] == '.')
                {
                    return (string.Compare(child, child.Length - parent.Length, parent, 0, parent.Length, true) == 0);
                }
            }
            return false;
        }

        /// <summary>
        /// Starts at depth 1, just inside an opening '('. Each '(' from the StringTable.bfd(0x24EB)
        /// set deepens the nesting and each other character of the set closes one level; a matched
        /// character right after a backslash is skipped. Returns the index just past the closing
        /// character, or -1 when the comment never closes.
        /// </summary>
        private static int FindCommentEnd(ref string text, int startIndex)
        {
            int depth = 1;
            int index;
            while ((index = text.IndexOfAny(StringTable.bfd(0x24EB).ToCharArray(), startIndex)) != -1)
            {
                char current = text[index];
                index++;
                startIndex = index;
                if (((index - 2) > 0) && (text[index - 2] == '\\'))
                {
                    continue;
                }
                if (current == '(')
                {
                    depth++;
                }
                else
                {
                    depth--;
                }
                if (depth == 0)
                {
                    break;
                }
            }
            return index;
        }

        static MailAddress()
        {
            NameTrimChars = StringTable.bfd(0x24E5).ToCharArray();
            AddressTrimChars = StringTable.bfd(0x20CD).ToCharArray();
        }
    }
}
