/*
 * Outcome of a DNS list check: listed, not listed, or a DNS error.
 */
namespace JalvaRia.Net.DnsXL;

public enum DnsXLListStatus
{
	Listed,
	NotListed,
	DnsError
}
