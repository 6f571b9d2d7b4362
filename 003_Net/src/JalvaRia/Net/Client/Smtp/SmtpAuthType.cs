/*
 * Lists SMTP authentication choices, with Auto as the default zero value.
 */
namespace JalvaRia.Net.Client.Smtp;

public enum SmtpAuthType
{
	Auto,
	Login,
	Plain,
	OAUTH,
	CRAM5,
	NTLM
}
