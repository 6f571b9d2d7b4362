/// <summary>
/// The explicit values are fixed codes, not a sequence.
/// </summary>
internal enum StreamTier
{
	A = 1,
	CNAME = 5,
	PTR = 12,
	MX = 15,
	TXT = 16,
	AAAA = 28,
	SRV = 33
}
