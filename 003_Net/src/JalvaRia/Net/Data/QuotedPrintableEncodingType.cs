/*
 * Chooses a quoted-printable encoding mode: text, binary or header.
 */
namespace JalvaRia.Net.Data;

public enum QuotedPrintableEncodingType
{
	EncodingText,
	EncodingBinary,
	EncodingHeader
}
