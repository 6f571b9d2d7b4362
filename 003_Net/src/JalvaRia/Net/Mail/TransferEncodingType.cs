/*
 * Transfer encodings a mail part may use, with EncodingNone as the zero value.
 */
namespace JalvaRia.Net.Mail
{
	public enum TransferEncodingType
	{
		EncodingNone,
		Encoding7bit,
		Encoding8bit,
		EncodingQuotedPrintable,
		EncodingBase64,
		EncodingBinary
	}
}
