/*
 * Contract for a MIME part: a header collection, content-related string properties, a name, and a
 * stream returned by GetStream.
 */
using System.IO;
using JalvaRia.Net.Mail;

namespace JalvaRia.Net.Interfaces
{
	public interface IMime
	{
		HeaderCollection Headers { get; }

		string ContentLocation { get; set; }

		string ContentDisposition { get; set; }

		string ContentType { get; set; }

		string Name { get; set; }

		string ContentID { get; set; }

		Stream GetStream();
	}
}
