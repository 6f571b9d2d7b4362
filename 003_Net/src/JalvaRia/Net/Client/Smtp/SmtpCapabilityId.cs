/*
 * Identifies SMTP server capabilities, with Unknown as the zero value.
 */
namespace JalvaRia.Net.Client.Smtp;

public enum SmtpCapabilityId
{
	Unknown,
	StartTls,
	Auth,
	Dsn,
	PipeLining,
	Size,
	EnhancedStatusCodes
}
