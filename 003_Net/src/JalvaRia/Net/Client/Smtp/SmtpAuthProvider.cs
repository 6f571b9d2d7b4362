/*
 * Contract for an SMTP authentication mechanism: set credentials, emit commands, read replies.
 */
namespace JalvaRia.Net.Client.Smtp;

public interface SmtpAuthProvider
{
	string ProviderName { get; }

	void Initialize(string user, string passwordOrToken);

	string OutputCommand();

	bool InputResponse(SmtpResponse response);
}
