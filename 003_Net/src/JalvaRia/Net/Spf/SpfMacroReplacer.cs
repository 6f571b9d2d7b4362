/*
 * Expands SPF macros in a query string with data about the sender: its address or HELO domain, and
 * its IP address. Replace finds each macro and passes it to ReplaceMacro with its braces still on.
 * ReplaceMacro picks a handler by the first letter. MacroD and MacroL share one scheme: split into
 * dot-separated labels, optionally reverse them, then truncate. All state is set in the
 * constructor, so repeated Replace calls give the same result.
 */
using System;
using System.Text;
using JalvaRia.Net.Mail;
using System.Net;

namespace JalvaRia.Net.Spf
{
    public class SpfMacroReplacer
    {
        IPAddress senderIPAddress;
        string senderAddressOrHeloDomain = string.Empty, queryString = string.Empty;

        /// <summary>
        /// Null strings become empty so later Length and Split calls work. senderIPAddress is
        /// stored as given and must be non-null before an i or v macro is expanded.
        /// </summary>
        public SpfMacroReplacer(string senderAddressOrHeloDomain, IPAddress senderIPAddress, string queryString)
        {
            // HELO が渡されるケース有り
            this.senderAddressOrHeloDomain = senderAddressOrHeloDomain == null ? string.Empty : senderAddressOrHeloDomain;
            this.senderIPAddress = senderIPAddress;
            this.queryString = queryString == null ? string.Empty : queryString;
        }

        public string Replace()
        {
            if (queryString.Length < 1)
                return string.Empty;

            StringBuilder replacedString = new StringBuilder();
            int index = 0;
            int character = 0;
            // character marks the start of text not yet copied. Any '%' opens a macro that runs to
            // the next '}', whether or not '{' follows it.
            while ((index = queryString.IndexOf("%", character)) != -1)
            {
                replacedString.Append(queryString.Substring(character, index - character));

                int backup = index;
                index += "%".Length;

                index = queryString.IndexOf("}", index);
                // With no closing brace, the rest of the string from '%' is copied verbatim.
                // character is set to -1 so the tail is not appended a second time.
                if (index == -1)
                {
                    replacedString.Append(queryString.Substring(backup));
                    character = -1;
                    break;
                }

                index++;
                character = index;

                string target = queryString.Substring(backup, index - backup);
                replacedString.Append(ReplaceMacro(target));
            }

            if (character < 0)
                return replacedString.ToString();

            if (character >= queryString.Length)
                return replacedString.ToString();

            replacedString.Append(queryString.Substring(character));

            return replacedString.ToString();
        }

        string ReplaceMacro(string query)
        {
            // Strips the leading "%{" and the trailing "}", so "%{ir}" becomes "ir". An empty or
            // unknown letter returns the macro text unchanged.
            string target = query.Substring(2, query.Length - 3);

            char token = '\0';
            if (target.Length > 0)
                token = target[0];

            switch (token)
            {
                case 'i':
                    return MacroI(target);
                case 'v':
                    // A 4-byte address means IPv4 and gives "in-addr"; any other length gives
                    // "ip6".
                    return senderIPAddress.GetAddressBytes().Length == 4 ? "in-addr" : "ip6";
                case 's':
                    return senderAddressOrHeloDomain;
                case 'o':
                    return MailAddress.GetDomainOrAddressDomain(senderAddressOrHeloDomain);
                case 'd':
                    return MacroD(target);
                case 'l':
                    return MacroL(target);
                case 'h':
                    return senderAddressOrHeloDomain;
            }
            return query;
        }

        /// <summary>
        /// Replace macro d.
        /// </summary>
        /// <param name="query">Query string.</param>
        /// <returns>Replaced string.</returns>
        string MacroD(string query)
        {
            string source = MailAddress.GetDomainOrAddressDomain(senderAddressOrHeloDomain);
            // The loop body always returns, so it acts as an if, and a bare "d" returns the whole
            // domain. Example: with the domain mail.example.com, "d2r" reverses the labels to com,
            // example, mail and keeps the first two, giving com.example.
            while (query.Length > 1)
            {
                string[] part = source.Split(new char[] { '.' });
                if (query.IndexOf('r') != -1)
                    Array.Reverse(part);

                int num = part.Length;
                if (query.Length > 1)
                {
                    // Only the single character after the letter is read, so "d10" keeps one
                    // label. The cap in the Join keeps num within the label count.
                    if (char.IsDigit(query[1]))
                        num = query[1] - 48; // 数字→文字のキャストでは値が 1 ～ 9 ではなくなるため
                }
                return string.Join(".", part, 0, num < part.Length ? num : part.Length);
            }
            return source;
        }

        /// <summary>
        /// Replace macro l.
        /// </summary>
        /// <param name="query">Query string.</param>
        /// <returns>Replaced string.</returns>
        string MacroL(string query)
        {
            string source = MailAddress.GetLocalPart(senderAddressOrHeloDomain);
            while (query.Length > 1)
            {
                // Only one delimiter is honoured, and '-' wins if both appear. Example: the local
                // part john-doe with "l-" becomes john.doe and splits into two labels; with no
                // digit, both are kept.
                if (query.IndexOf('-') != -1)
                    source = source.Replace('-', '.');
                else if (query.IndexOf('+') != -1)
                    source = source.Replace('+', '.');

                string[] part = source.Split(new char[] { '.' });
                if (query.IndexOf('r') != -1)
                    Array.Reverse(part);

                int num = part.Length;
                if (query.Length > 1)
                {
                    if (char.IsDigit(query[1]))
                        num = query[1] - 48; // 数字→文字のキャストでは値が 1 ～ 9 ではなくなるため
                }
                return string.Join(".", part, 0, num < part.Length ? num : part.Length);
            }
            return source;
        }

        string MacroI(string query)
        {
            // Reversal applies only when 'r' is the character right after 'i'.
            return GetIPAddressString(senderIPAddress, query.Length > 1 && query[1] == 'r');
        }

        static string GetIPAddressString(IPAddress ip, bool reverse)
        {
            byte[] address = ip.GetAddressBytes();
            if (address.Length == 4)
            {
                if (reverse)
                    Array.Reverse(address);

                return string.Format("{0}.{1}.{2}.{3}", address[0], address[1], address[2], address[3]);
            }
            else // IPv6
            {
                // IPv6 is written as 32 hex nibbles joined by dots. Reversing the nibble array
                // turns an address starting 2001:db8 into a string ending 8.b.d.0.1.0.0.2, the
                // order used for reverse lookups.
                StringBuilder sb = new StringBuilder();
                foreach (byte b in address)
                {
                    sb.Append(b.ToString("x2"));
                }
                char[] chars = sb.ToString().ToCharArray();

                if (reverse)
                    Array.Reverse(chars);

                StringBuilder ipv6 = new StringBuilder();
                for (int i = 0; i < chars.Length; i++)
                {
                    ipv6.Append(chars[i]);
                    if (i < chars.Length - 1)
                        ipv6.Append('.');
                }
                return ipv6.ToString();
            }
        }
    }
}
