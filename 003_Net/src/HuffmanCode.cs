/// <summary>
/// Holds two integers, Length and Symbol, as one entry in the decoder's Huffman code arrays.
/// </summary>
internal struct HuffmanCode
{
	public int Length;

	public int Symbol;
}
