/*
 * One PTR lookup result, holding the host name as a string.
 */
namespace JalvaRia.Net.Dns;

public struct DNS_PTR_DATA
{
	public string NameHost;
}
