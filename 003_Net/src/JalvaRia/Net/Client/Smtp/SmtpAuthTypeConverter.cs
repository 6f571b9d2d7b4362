/*
 * Maps an SmtpAuthType to the SASL mechanism name that the providers report. Any value not listed,
 * Auto included, yields an empty string, which matches no provider name.
 */
namespace JalvaRia.Net.Client.Smtp
{
    public class SmtpAuthTypeConverter
    {
        public static string ToAuthProviderName(SmtpAuthType authType)
        {
            switch (authType)
            {
                case SmtpAuthType.Login:
                    return "LOGIN";
                case SmtpAuthType.Plain:
                    return "PLAIN";
                case SmtpAuthType.OAUTH:
                    return "XOAUTH2";
                case SmtpAuthType.CRAM5:
                    return "CRAM-MD5";
                case SmtpAuthType.NTLM:
                    return "NTLM";
                default:
                    return string.Empty;
            }
        }
    }
}
