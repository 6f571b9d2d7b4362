/*
 * Builds the Received-SPF header value from an SPF check's result, its checked identity and the
 * last matched client address, with ToHeader wrapping what ToString assembles. ToString picks the
 * identity kind by whether the identity holds an '@' and asks Explain for the sentence inside the
 * parentheses.
 */
using System.Text;
using JalvaRia.Net.Spf;

namespace JalvaRia.Net.Authentication
{
    /// <summary>
    /// The Received-SPF header of RFC 7208 section 9.1, built from an SPF check.
    /// </summary>
    public static class ReceivedSPF
    {
        public const string HeaderName = "Received-SPF";

        /// <summary>
        /// The whole header line, name and CRLF included.
        /// </summary>
        public static string ToHeader(SpfAuthenticationContext context, string localDomain)
        {
            return HeaderName + ": " + ToString(context, localDomain) + "\r\n";
        }

        /// <summary>
        /// The header value: the result, a comment that explains it, and the key-value pairs.
        /// </summary>
        public static string ToString(SpfAuthenticationContext context, string localDomain)
        {
            string identity = context.SmtpMailFromOrHeloDomain;
            bool isMailFrom = identity.IndexOf('@') != -1;
            string clientIP = context.LastMatchedIPAddress.ToString();

            StringBuilder value = new StringBuilder(context.Result.ToString());
            value.AppendFormat(" ({0}: {1})", localDomain, Explain(context.Result, identity, clientIP));
            value.AppendFormat(" client-ip={0};", clientIP);
            value.Append(isMailFrom ? " envelope-from=\"" + identity + "\";" : " helo=" + identity + ";");
            value.AppendFormat(" receiver={0}; identity={1}", localDomain, isMailFrom ? "mailfrom" : "helo");
            return value.ToString();
        }

        private static string Explain(SpfResult result, string identity, string clientIP)
        {
            switch (result)
            {
                case SpfResult.pass:
                    return string.Format("domain of {0} designates {1} as permitted sender", identity, clientIP);
                case SpfResult.fail:
                    return string.Format("domain of {0} does not designate {1} as permitted sender", identity, clientIP);
                case SpfResult.softfail:
                    return string.Format("transitioning domain of {0} does not designate {1} as permitted sender", identity, clientIP);
                case SpfResult.neutral:
                    // The placeholders are swapped here, so the client address comes first in the
                    // sentence.
                    return string.Format("{1} is neither permitted nor denied by domain of {0}", identity, clientIP);
                case SpfResult.permerror:
                    return string.Format("permanent error in processing domain of {0}", identity);
                case SpfResult.temperror:
                    return string.Format("temporary error in processing domain of {0}", identity);
                // Every result not listed above falls here and gets the text for a domain that
                // names no permitted senders.
                default:
                    return string.Format("domain of {0} does not designate permitted sender hosts", identity);
            }
        }
    }
}
