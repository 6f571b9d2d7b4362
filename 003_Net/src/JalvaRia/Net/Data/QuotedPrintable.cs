using System;
using System.IO;
using System.Text;
using JalvaRia.Net.Interfaces;

namespace JalvaRia.Net.Data
{
	/// <summary>
	/// QuotedPrintable isn't fully compatible with rfc 2045 !!.
	/// </summary>
	public sealed class QuotedPrintable : IMailStreamEncoder
	{
		string _lineBreaker = "\r\n";

		/// <summary>
		/// Converter line breaker.
		/// </summary>
		public QuotedPrintable(QuotedPrintableEncodingType type,int numberToBreak = 0,string lineBreaker = "\r\n")
		{
			this._numberToBreak = numberToBreak;
			this._lineBreaker = lineBreaker;
			this._type = type;
		}

		/// <summary>
		/// Converter line breaker.
		/// </summary>
		public QuotedPrintable(int numberToBreak = 0,string lineBreaker = "\r\n")
		{
			this._numberToBreak = numberToBreak;
			this._lineBreaker = lineBreaker;
            this._type = QuotedPrintableEncodingType.EncodingText;
		}

		/// <summary>
		/// This initializer runs before either constructor body, and both constructors overwrite it
		/// with numberToBreak, default 0, which means no soft breaks.
		/// </summary>
		int _numberToBreak = 76;

		#region static public string Encode(byte[] data,int index,int length)
		
		/// <summary>
		/// Encodes specified array to QuotedPrintable.
		/// </summary>
		/// <param name="data">Data to encode.</param>
		/// <param name="index">Start index.</param>
		/// <param name="length">Number of bytes to read.</param>
		/// <returns></returns>
		public string Encode(byte[] data,int index = 0,int length = -1) {
			// -1 means to the end of data. A zero or negative length gives an empty string.
			if(length == -1) {
				length = data.Length - index;
			}
			if(length <= 0) {
				return "";
			}

			StringBuilder buffer = new StringBuilder();

			// Reads only the requested range of the array.
			BytesReader reader = data.AsSpan(index, length).ToArray();
			
			int lineLen = 0;
			while(true){
				// Get line
				BytesReader lineEnd = reader.IndexOf('\n');
				byte[] line = null;
				if(lineEnd != null){
					// The line excludes the LF; any trailing CR is taken off below, and the line
					// break is written again after each line.
					line = new byte[lineEnd - reader];
					reader.Read(line,0,line.Length);
					lineEnd++;
					reader = lineEnd.Copy();
				}
				else{
					line = reader.ReadToEnd();
				}
				
				// Encode line
				int rlen = line.Length;
				// Remove CR
				if(rlen > 0 && line[rlen - 1] == '\r'){
					rlen--;
				}

				for(int i=0;i<rlen;i++){
					byte b = line[i];
					
					// Plain text is kept as is: tab, printable ASCII except '=', and '.' only when
					// not at the start of an output line. Everything else becomes =XX.
					if(b == '\t' || (b >= ' ' && b < '\x007f' && b != 61 && b != 46) || (b == 46 && lineLen != 0))
					{		
						// Adds a soft break "=" plus the line breaker before output reaches
						// _numberToBreak. Encoded triplets are never split across lines.
						if(this.CheckIfNeedBreakLine(lineLen + 1)){
							buffer.Append("=");
							buffer.Append(this._lineBreaker);
							lineLen = 0;
						}
						buffer.Append((char)b);
						lineLen++;
					}
					else{
						if(this.CheckIfNeedBreakLine(lineLen + 3)){
							buffer.Append("=");
							buffer.Append(this._lineBreaker);
							lineLen = 0;
						}
						buffer.Append(string.Format("={0}",b.ToString("X2")));
						lineLen+=3;
					}
				}

				// There is more lines
				if(lineEnd != null){
					// Line end is not written, add it, empty lines and no soft breaks included
					buffer.Append(this._lineBreaker);
					lineLen = 0;
				}
				// This is last line
				else{
					break;
				}				
			}

			return buffer.ToString();
		}

		#region function CheckIfNeedBreakLine

		private bool CheckIfNeedBreakLine(int bytesToWrite){
			if(this._numberToBreak == 0){
				return false;
			}
			// Breaks when the line would reach the limit. Example: a limit of 76 means at most 75
			// characters per line before the "=".
			if(bytesToWrite >= this._numberToBreak){
				return true;
			}

			return false;
		}
		#endregion
		#endregion

		#region static public byte[] Decode(string data)

		/// <summary>
		/// Decodes QuotedPrintable data to byte array.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public byte[] Decode(string data)
		{	
			if(data.Length == 0)
			{
				return new byte[0];
			}

			MemoryStream retVal = new MemoryStream(data.Length);
			System.IO.StringReader reader = new System.IO.StringReader(data);
			
			string line = "";
            // ReadLine removes the line breaks: a hard one is written back as CRLF, while a soft
            // one ("=" at the end of the line) joins the line to the next. Trailing blanks are
            // trimmed.
            while ((line = reader.ReadLine()) != null)
            {
                line = line.TrimEnd();
                bool softBreak = line.EndsWith("=");
                if (softBreak)
                {
                    line = line.Substring(0, line.Length - 1);
                }
                for (int i = 0; i < line.Length; )
                {
                    char currentByte = line[i++];
                    // Characters are cast to byte, so anything above 255 keeps only its low 8
                    // bits.
                    if (currentByte != '=')
                    {
                        retVal.WriteByte((byte)currentByte);
                    }
                    else
                    {
                        // = needs 2 more chars in the line, otherwise it wasn't encoded
                        if (i + 1 >= line.Length)
                        {
                            // Write = back, this wasn't encoded.
                            retVal.WriteByte((byte)'=');
                            // Append rest of the bytes if possible
                            if (i < line.Length)
                            {
                                retVal.WriteByte((byte)line[i]);
                            }

                            break;
                        }

                        // Convert to lower int value
                        byte b1 = HexToInteger((byte)line[i]);
                        byte b2 = HexToInteger((byte)line[i + 1]);
                        // 2 bytes char, Example : = 41 = A
                        if (b1 != 255 && b2 != 255)
                        {
                            // High nibble first. Example: "=4A" gives 0x4A.
                            b1 = (byte)(b1 << 4);
                            retVal.WriteByte((byte)(b1 | b2));
                        }
                        // This wasn't encoded, write org data
                        else
                        {
                            retVal.WriteByte((byte)'=');
                            retVal.WriteByte((byte)line[i]);
                            retVal.WriteByte((byte)line[i + 1]);
                        }

                        i += 2;
                    }
                }
                if (!softBreak && (reader.Peek() != -1 || data.EndsWith("\n")))
                {
                    retVal.WriteByte((byte)'\r');
                    retVal.WriteByte((byte)'\n');
                }
			}

			reader.Close();
			
			return retVal.ToArray();
		}
		#endregion
		
		#region static private byte HexToInteger(byte hex)
		
		/// <summary>
		/// Converts hex char to integer value.
		/// </summary>
		static private byte HexToInteger(byte hex)
		{
			// (byte)'0' = 48
			for(byte i=48;i<=57;i++)
			{
				if(hex == i)
				{
					return (byte)(hex - 48);
				}
			}
			
			// (byte)'A' = 65
			for(byte i=65;i<=70;i++)
			{
				if(hex == i)
				{
					return (byte)((hex - 'A') + 10);
				}
			}
			
			// (byte)'a' = 97
			for(byte i=97;i<=102;i++)
			{
				if(hex == i)
				{
					return (byte)((hex - 'a') + 10);
				}
			}
			
			// 255 marks a character that is not hex and is checked by the caller. Valid results
			// are 0..15.
			return 255;
		}
		#endregion

		private QuotedPrintableEncodingType _type;
	}
}
