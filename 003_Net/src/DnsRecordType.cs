/// <summary>
/// DNS record types as DnsQuery takes them; the explicit values are the type codes, not a sequence.
/// </summary>
internal enum DnsRecordType
{
	A = 1,
	CNAME = 5,
	PTR = 12,
	MX = 15,
	TXT = 16,
	AAAA = 28,
	SRV = 33
}
