using System.Text;
using JalvaRia.Net.Dmarc;
using JalvaRia.Net.Spf;

namespace JalvaRia.Net.Authentication
{
    /// <summary>
    /// The Authentication-Results header of RFC 8601, built from the SPF, DKIM and DMARC checks.
    /// </summary>
    public static class AuthenticationResult
    {
        public const string HeaderName = "Authentication-Results";

        /// <summary>
        /// The whole header line, name and CRLF included.
        /// </summary>
        public static string ToHeader(DmarcAuthenticationContext context, string localDomain)
        {
            return HeaderName + ": " + ToString(context, localDomain) + "\r\n";
        }

        /// <summary>
        /// The header value: the authentication server's name, then one result per method.
        /// </summary>
        public static string ToString(DmarcAuthenticationContext context, string localDomain)
        {
            StringBuilder value = new StringBuilder(localDomain);

            SpfAuthenticationContext spf = context.SpfContext;
            string identity = spf.SmtpMailFromOrHeloDomain;
            value.AppendFormat("; spf={0}", spf.Result);
            if (identity.Length > 0)
            {
                value.AppendFormat(identity.IndexOf('@') != -1 ? " smtp.mailfrom={0}" : " smtp.helo={0}", identity);
            }

            value.AppendFormat("; dkim={0}", context.DkimContext.Result);
            if (context.DkimContext.Dkim.Domain.Length > 0)
            {
                value.AppendFormat(" header.d={0} header.s={1}", context.DkimContext.Dkim.Domain, context.DkimContext.Dkim.Selector);
            }

            value.AppendFormat("; dmarc={0}", context.Result);
            if (context.Domain.Length > 0)
            {
                value.AppendFormat(" header.from={0}", context.Domain);
            }
            return value.ToString();
        }
    }
}
