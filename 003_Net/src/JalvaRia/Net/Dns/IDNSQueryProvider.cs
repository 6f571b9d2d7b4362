/*
 * Contract for DNS lookups of A, AAAA, MX, PTR and TXT records. Each lookup takes a name and
 * options and returns an array of result structs, and the server address can be set.
 */
namespace JalvaRia.Net.Dns;

public interface IDnsQueryProvider
{
	string DnsServerIPAddress { get; set; }

	DNS_A_DATA[] QueryA(string input, DnsQueryOptions options);

	DNS_AAAA_DATA[] QueryAAAA(string input, DnsQueryOptions options);

	DNS_MX_DATA[] QueryMX(string input, DnsQueryOptions options);

	DNS_PTR_DATA[] QueryPTR(string input, DnsQueryOptions options);

	DNS_TXT_DATA[] QueryTXT(string input, DnsQueryOptions options);
}
