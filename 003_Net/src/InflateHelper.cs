/*
 * Decompresses a stream of Huffman-coded, LZ77-style blocks into plain bytes. CopyStream drives an
 * InflateDecoder. The decoder's Read pulls block headers from a BitReader and then fills the
 * caller's buffer with stored bytes, single literals or copies of earlier output. Every produced
 * byte also goes into an OutputWindow, the ring of recent output that back-references copy from,
 * so window and output must stay in step. Decoder state persists across Read calls, so a block or
 * a long match can span several calls.
 */
using System;
using System.IO;

internal sealed class InflateHelper
{
	public static void CopyStream(Stream source, Stream destination)
	{
		// Copies in 81920-byte chunks and stops when Read returns 0, which happens once the final
		// block is fully decoded.
		byte[] buffer = new byte[81920];
		InflateHelper.InflateDecoder decoder = new InflateHelper.InflateDecoder(source);
		while (true)
		{
			int read = decoder.Read(buffer, 0, buffer.Length);
			if (read <= 0)
			{
				break;
			}
			destination.Write(buffer, 0, read);
		}
	}

	public sealed class InflateDecoder
	{
		public InflateDecoder(Stream source)
		{
			this.reader = new InflateHelper.BitReader(source);
		}

		/// <summary>
		/// Fills up to count bytes and opens new blocks as needed. It returns less than count only
		/// once the final block is done, and returns 0 after that or when count is 0.
		/// </summary>
		public int Read(byte[] buffer, int offset, int count)
		{
			if (count == 0 || this.finished)
			{
				return 0;
			}
			int total = 0;
			while (total < count)
			{
				// A negative blockType means no block is open, so a header is read first.
				// ReadBlockHeader returns false once the final block has passed, and that ends the
				// stream.
				while (this.blockType < 0 && !this.finished)
				{
					this.finished = !this.ReadBlockHeader();
				}
				if (this.finished)
				{
					break;
				}
				int num = this.DecodeBlock(buffer, offset + total, count - total);
				if (num > 0)
				{
					total += num;
				}
				else
				{
					// The open block produced nothing more, so it is closed and the next pass
					// reads a new header.
					this.blockType = -1;
				}
			}
			return total;
		}

		/// <summary>
		/// Reads one bit for the final-block flag and three bits of block type, then prepares state
		/// for that type. Type 4 is a stored block: the reader skips to a byte boundary and reads a
		/// 16-bit count XORed with a constant, and endOfBlock is set so DecodeBlock bypasses
		/// Huffman decoding. Type 5 uses the shared tables InflateTables.bfn. Type 1 builds tables
		/// from code lengths read from the stream.
		/// </summary>
		private bool ReadBlockHeader()
		{
			// Returns false once the final block has been read, and Read turns that into the
			// finished state.
			if (this.isFinalBlock)
			{
				return false;
			}
			this.blockStartBit = this.reader.BitPosition;
			this.isFinalBlock = (this.reader.ReadBits(1) > 0);
			this.blockType = this.reader.ReadBits(3);
			if (this.blockType == 4)
			{
				this.reader.AlignToByte();
				this.storedRemaining = this.reader.ReadBits(16) ^ 52250;
				this.tables = null;
				this.endOfBlock = true;
			}
			else if (this.blockType == 5)
			{
				this.storedRemaining = 0;
				this.tables = InflateTables.bfn;
				this.endOfBlock = false;
			}
			else if (this.blockType == 1)
			{
				HuffmanCode[] literalCodes;
				HuffmanCode[] distanceCodes;
				this.ReadDynamicTables(this.reader, out literalCodes, out distanceCodes);
				this.storedRemaining = 0;
				this.tables = InflateTables.bfx(literalCodes, distanceCodes);
				this.endOfBlock = false;
			}
			this.blockEndBit = this.reader.BitPosition;
			return true;
		}

		/// <summary>
		/// Writes up to count bytes of the open block at offset and returns how many it wrote; 0
		/// tells Read the block is used up. Stored blocks copy raw bytes straight from the stream.
		/// Huffman blocks first finish any match left over from the previous call, then decode
		/// symbols until the buffer is full or symbol 256 ends the block.
		/// </summary>
		private int DecodeBlock(byte[] buffer, int offset, int count)
		{
			int start = offset;
			if (this.blockType == 4)
			{
				if (this.storedRemaining > 0)
				{
					int chunk = Math.Min(count, this.storedRemaining);
					this.reader.ReadRawBytes(buffer, offset, chunk);
					this.window.WriteBlock(buffer, offset, chunk);
					this.storedRemaining -= chunk;
					count -= chunk;
					offset += chunk;
				}
			}
			else if (!this.endOfBlock)
			{
				// A match longer than the free space in an earlier call left its remainder here,
				// and it must be emitted before any new symbol.
				if (this.pendingMatchLength > 0)
				{
					this.CopyPendingMatch(buffer, ref offset, ref count);
				}
				if (count > 0)
				{
					do
					{
						int symbol = DecodeSymbol(this.reader, this.tables.bgy);
						// After symbol 256, endOfBlock stays set, so the next call returns 0 and
						// Read opens a new block.
						this.endOfBlock = (symbol == 256);
						if (this.endOfBlock)
						{
							break;
						}
						if (symbol < 256)
						{
							buffer[offset++] = (byte)symbol;
							this.window.WriteByte((byte)symbol);
							count--;
						}
						else if (symbol <= 285)
						{
							int length = DecodeLength(this.reader, symbol);
							int distance = DecodeDistance(this.reader, this.tables.bgz);
							// A distance must be positive and reach back no further than the
							// window size or the bytes written so far; otherwise the copy would
							// read history that does not exist.
							if (distance <= 0 || distance > this.window.WindowSize || (long)distance > this.window.TotalWritten)
							{
								throw new InvalidDataException("Invalid match distance in compressed data.");
							}
							this.matchDistance = distance;
							this.pendingMatchLength = length;
							this.CopyPendingMatch(buffer, ref offset, ref count);
						}
					}
					while (count > 0);
				}
			}
			this.blockEndBit = this.reader.BitPosition;
			return offset - start;
		}

		/// <summary>
		/// Emits as much of the pending match as count allows and lowers both counters. ReadMatch
		/// is asked for at most matchDistance bytes, because a length beyond the distance overlaps
		/// its own output and is that chunk repeated. Example: distance 3, length 5, with output
		/// ending in abc, copies abc once and then its first two bytes, giving abcab. Each copied
		/// piece is also written to the window.
		/// </summary>
		private void CopyPendingMatch(byte[] buffer, ref int offset, ref int count)
		{
			int remaining = Math.Min(this.pendingMatchLength, count);
			byte[] match = this.window.ReadMatch(this.matchDistance, Math.Min(remaining, this.matchDistance));
			count -= remaining;
			this.pendingMatchLength -= remaining;
			while (remaining > match.Length)
			{
				Array.Copy(match, 0, buffer, offset, match.Length);
				offset += match.Length;
				remaining -= match.Length;
				this.window.WriteBlock(match, 0, match.Length);
			}
			Array.Copy(match, 0, buffer, offset, remaining);
			offset += remaining;
			this.window.WriteBlock(match, 0, remaining);
		}

		/// <summary>
		/// Decodes and discards count bytes in steps of up to 1024. It returns false if the data
		/// ended before count bytes were produced.
		/// </summary>
		public bool SkipBytes(int count)
		{
			byte[] buffer = new byte[1024];
			int num;
			while (count > 0 && (num = this.Read(buffer, 0, Math.Min(1024, count))) > 0)
			{
				count -= num;
			}
			return count <= 0;
		}

		/// <summary>
		/// Decodes and discards everything left, through the end of the final block.
		/// </summary>
		public void ReadToEnd()
		{
			byte[] buffer = new byte[1024];
			while (this.Read(buffer, 0, 1024) > 0)
			{
			}
		}

		/// <summary>
		/// Walks the tree one bit per level, going to bgx on 1 and bgw on 0, until it reaches a
		/// node whose bgu is true, then returns that node's bgv.
		/// </summary>
		private static int DecodeSymbol(InflateHelper.BitReader reader, HuffmanNode node)
		{
			while (node != null && !node.bgu)
			{
				node = ((reader.ReadBits(1) > 0) ? node.bgx : node.bgw);
			}
			return node.bgv;
		}

		/// <summary>
		/// InflateTables.bga maps a length symbol (257 to 285) to a base length and a count of
		/// extra bits; those bits are read here and added to the base.
		/// </summary>
		private static int DecodeLength(InflateHelper.BitReader reader, int symbol)
		{
			int baseLength;
			int extraBits;
			InflateTables.bga(symbol, out baseLength, out extraBits);
			if (extraBits > 0)
			{
				return baseLength + reader.ReadBits(extraBits);
			}
			return baseLength;
		}

		/// <summary>
		/// Decodes a distance code, then adds extra bits to a base value; both the base and the
		/// extra-bit count are looked up by that code in InflateTables.bfr and bfs.
		/// </summary>
		private static int DecodeDistance(InflateHelper.BitReader reader, HuffmanNode node)
		{
			int code = DecodeSymbol(reader, node);
			int baseDistance = InflateTables.bfr[code];
			int extraBits = InflateTables.bfs[code];
			if (extraBits <= 0)
			{
				return baseDistance;
			}
			int extra = reader.ReadBits(extraBits);
			return baseDistance + extra;
		}

		/// <summary>
		/// Reads three counts, each from a few bits plus an offset: literal/length codes (257 to
		/// 288), distance codes (1 to 32) and code-length codes (4 to 19). The code-length lengths
		/// come three bits each, in the order given by InflateTables.bfo, and entries not read stay
		/// 0. The tree built from them decodes one run of lengths covering both alphabets. The
		/// first literalCount lengths go to literalCodes and the rest to distanceCodes. Each length
		/// is stored in the Symbol field before InflateTables.bfw processes the array.
		/// </summary>
		private void ReadDynamicTables(InflateHelper.BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
		{
			int literalCount = reader.ReadBits(5) + 257;
			int distanceCount = reader.ReadBits(5) + 1;
			int codeLengthCount = reader.ReadBits(4) + 4;
			int[] order = InflateTables.bfo;
			int[] codeLengths = new int[19];
			for (int i = 0; i < codeLengthCount; i++)
			{
				codeLengths[order[i]] = reader.ReadBits(3);
			}
			HuffmanNode codeTree = InflateTables.bfy(InflateTables.bfv(codeLengths));
			int[] lengths = ReadCodeLengths(reader, codeTree, literalCount + distanceCount);
			literalCodes = new HuffmanCode[literalCount];
			for (int j = 0; j < literalCount; j++)
			{
				literalCodes[j].Symbol = lengths[j];
			}
			InflateTables.bfw(literalCodes);
			distanceCodes = new HuffmanCode[distanceCount];
			for (int k = 0; k < distanceCount; k++)
			{
				distanceCodes[k].Symbol = lengths[k + literalCount];
			}
			InflateTables.bfw(distanceCodes);
		}

		/// <summary>
		/// Decodes count code lengths. Symbols below 16 are lengths themselves. 16 repeats the
		/// previous length 3 to 6 times, 17 gives a run of 3 to 10 zeros, and 18 gives a run of 11
		/// to 138 zeros. A run that overruns count, or a 16 with no previous length, throws
		/// InvalidDataException.
		/// </summary>
		private static int[] ReadCodeLengths(InflateHelper.BitReader reader, HuffmanNode tree, int count)
		{
			int[] lengths = new int[count];
			int i = 0;
			while (i < count)
			{
				int symbol = DecodeSymbol(reader, tree);
				if (symbol < 16)
				{
					lengths[i] = symbol;
				}
				else if (symbol == 16)
				{
					int repeat = reader.ReadBits(2) + 3;
					if (i == 0 || i + repeat > count)
					{
						throw new InvalidDataException("Invalid code length repeat in compressed data.");
					}
					for (int j = 0; j < repeat; j++)
					{
						lengths[i + j] = lengths[i - 1];
					}
					// Advances past the run minus one, because the i++ below counts the last
					// entry.
					i += repeat - 1;
				}
				else if (symbol == 17)
				{
					int zeros = reader.ReadBits(3) + 3;
					if (i + zeros > count)
					{
						throw new InvalidDataException("Invalid code length repeat in compressed data.");
					}
					// Zero runs only advance i, since the new array already holds zeros.
					i += zeros - 1;
				}
				else if (symbol == 18)
				{
					int zeros = reader.ReadBits(7) + 11;
					if (i + zeros > count)
					{
						throw new InvalidDataException("Invalid code length repeat in compressed data.");
					}
					i += zeros - 1;
				}
				i++;
			}
			return lengths;
		}

		private InflateHelper.BitReader reader;

		/// <summary>
		/// Huffman trees of the open block; null for stored blocks.
		/// </summary>
		private CodeTables tables;

		/// <summary>
		/// History of recent output, 32769 bytes, that matches copy from; it lives for the whole
		/// stream, not per block.
		/// </summary>
		private InflateHelper.OutputWindow window = new InflateHelper.OutputWindow(32769);

		/// <summary>
		/// -1 means no block is open, so Read must read a header next.
		/// </summary>
		private int blockType = -1;

		private int matchDistance = -1;

		private bool isFinalBlock;

		/// <summary>
		/// Bytes still to be copied from the open stored block.
		/// </summary>
		private int storedRemaining;

		/// <summary>
		/// Reader bit position where the open block's header began.
		/// </summary>
		private long blockStartBit;

		/// <summary>
		/// Reader bit position after the latest header read or decode step.
		/// </summary>
		private long blockEndBit;

		private bool finished;

		/// <summary>
		/// Bytes of the current match not yet copied because the caller's buffer was full.
		/// </summary>
		private int pendingMatchLength;

		/// <summary>
		/// Set by symbol 256, and set at once for stored blocks so they skip Huffman decoding.
		/// </summary>
		private bool endOfBlock;
	}

	/// <summary>
	/// Serves bit fields least-significant bit first from a byte stream, holding unread bits in a
	/// 32-bit buffer; BitPosition counts the bits consumed.
	/// </summary>
	private sealed class BitReader
	{
		internal BitReader(Stream source)
		{
			this.stream = source;
		}

		/// <summary>
		/// Loads whole bytes above the bits already held until count bits are available, then
		/// returns them masked. It drops used bits once a full byte is consumed, so afterwards at
		/// most seven unread bits remain, all from the current byte. Example: with 3 of 8 loaded
		/// bits used, ReadBits(7) loads one byte, returns bits 3 to 9, then shifts by 10, leaving 6
		/// bits. At end of stream ReadByte gives -1, and the checked cast then throws
		/// OverflowException.
		/// </summary>
		internal int ReadBits(int count)
		{
			this.BitPosition += (long)count;
			for (int i = count - (this.bitsLoaded - this.bitsUsed); i > 0; i -= 8)
			{
				this.bitBuffer |= checked((uint)this.stream.ReadByte()) << this.bitsLoaded;
				this.bitsLoaded += 8;
			}
			int result = (int)(this.bitBuffer >> this.bitsUsed & (1u << count) - 1u);
			this.bitsUsed += count;
			if (this.bitsLoaded == this.bitsUsed)
			{
				this.bitsLoaded = (this.bitsUsed = 0);
				this.bitBuffer = 0u;
				return result;
			}
			if (this.bitsUsed >= 8)
			{
				this.bitBuffer >>= this.bitsUsed;
				this.bitsLoaded -= this.bitsUsed;
				this.bitsUsed = 0;
			}
			return result;
		}

		/// <summary>
		/// Discards the unread bits of the current byte and counts them in BitPosition. Because
		/// ReadBits never holds a whole unread byte, the stream is then at the next byte boundary,
		/// which ReadRawBytes relies on.
		/// </summary>
		internal void AlignToByte()
		{
			if (this.bitsLoaded != this.bitsUsed)
			{
				this.BitPosition += (long)(this.bitsLoaded - this.bitsUsed);
			}
			this.bitsLoaded = (this.bitsUsed = 0);
			this.bitBuffer = 0u;
		}

		internal void ReadRawBytes(byte[] buffer, int offset, int count)
		{
			// Reads until all count bytes are in, since one Read may return fewer; a stream that
			// ends first throws EndOfStreamException.
			this.stream.ReadExactly(buffer, offset, count);
			this.BitPosition += (long)(count << 3);
		}

		private uint bitBuffer;

		private int bitsUsed;

		private int bitsLoaded;

		private Stream stream;

		internal long BitPosition;
	}

	/// <summary>
	/// Ring buffer of the last WindowSize output bytes. position is the next write index, and
	/// TotalWritten counts every byte ever written, which limits how far back a match may reach.
	/// </summary>
	private sealed class OutputWindow
	{
		internal OutputWindow(int size)
		{
			this.WindowSize = size;
			this.buffer = new byte[size];
		}

		internal void WriteByte(byte value)
		{
			this.buffer[this.position++] = value;
			if (this.position >= this.WindowSize)
			{
				this.position = 0;
			}
			this.TotalWritten += 1L;
		}

		/// <summary>
		/// A block at least as long as the window keeps only its last WindowSize bytes and restarts
		/// at index 0. A block that crosses the end of the buffer is split between the tail and the
		/// start.
		/// </summary>
		internal void WriteBlock(byte[] data, int offset, int count)
		{
			this.TotalWritten += (long)count;
			if (count >= this.WindowSize)
			{
				Array.Copy(data, offset + count - this.WindowSize, this.buffer, 0, this.WindowSize);
				this.position = 0;
				return;
			}
			if (this.position + count > this.WindowSize)
			{
				int firstPart = this.WindowSize - this.position;
				int secondPart = this.position + count - this.WindowSize;
				Array.Copy(data, offset, this.buffer, this.position, firstPart);
				Array.Copy(data, offset + firstPart, this.buffer, 0, secondPart);
				this.position = secondPart;
				return;
			}
			Array.Copy(data, offset, this.buffer, this.position, count);
			this.position += count;
			if (this.position == this.WindowSize)
			{
				this.position = 0;
			}
		}

		/// <summary>
		/// Returns length bytes starting distance bytes before position, taking them from the end
		/// of the buffer when that start would fall before index 0. Example: size 32769, position
		/// 2, distance 5, length 4 copies three bytes from index 32766 and one from index 0. The
		/// caller keeps length at most distance, so the bytes never run past position.
		/// </summary>
		internal byte[] ReadMatch(int distance, int length)
		{
			byte[] result = new byte[length];
			if (this.position >= distance)
			{
				Array.Copy(this.buffer, this.position - distance, result, 0, length);
				return result;
			}
			int wrapped = distance - this.position;
			if (wrapped >= length)
			{
				Array.Copy(this.buffer, this.WindowSize - wrapped, result, 0, length);
			}
			else
			{
				Array.Copy(this.buffer, this.WindowSize - wrapped, result, 0, wrapped);
				Array.Copy(this.buffer, 0, result, wrapped, length - wrapped);
			}
			return result;
		}

		private byte[] buffer;

		private int position;

		internal int WindowSize;

		internal long TotalWritten;
	}
}
