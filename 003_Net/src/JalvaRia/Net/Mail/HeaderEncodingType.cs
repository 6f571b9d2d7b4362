/*
 * How a mail header is encoded: auto, quoted-printable, Base64 or none.
 */
namespace JalvaRia.Net.Mail
{
	public enum HeaderEncodingType
	{
		EncodingAuto,
		EncodingQuotedPrintable,
		EncodingBase64,
		EncodingNone
	}
}
