/*
 * One TXT lookup result, holding the record text as a string.
 */
namespace JalvaRia.Net.Dns;

public struct DNS_TXT_DATA
{
	public string Text;
}
