/*
 * Lists how an SMTP connection is secured, from plain TCP to SSL.
 */
namespace JalvaRia.Net.Client.Smtp;

public enum SmtpConnectionType
{
	PlainTcp,
	TryTls,
	SslTlsAuto,
	Tls,
	Ssl
}
