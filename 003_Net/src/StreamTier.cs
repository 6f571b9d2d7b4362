/// <summary>
/// The explicit values are fixed codes, not a sequence.
/// </summary>
internal enum StreamTier
{
	Tier1 = 1,
	Tier2 = 5,
	Tier3 = 12,
	Tier4 = 15,
	Tier5 = 16,
	Tier6 = 28,
	Tier7 = 33
}
