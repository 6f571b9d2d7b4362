using System;
using System.Text;

namespace JalvaRia.Net.Data
{
	/// <summary>
	/// Inbuilt encoder for mime type email segments.
	/// </summary>
	public sealed class Base64 : JalvaRia.Net.Interfaces.IMailStreamEncoder
	{
		#region -- Constructor(s) --
		/// <summary>
		/// Creates a new instance of <see cref="Base64"/> encoder/decoder.
		/// </summary>
		/// <param name="numberToBreak">For every number of occurences given by this value, insert the line breaker. Set to zero to return continuous 64bit string. Default is zero.</param>
		/// <param name="lineBreaker">The string that is inserted at the end of each batch of numberToBreak chars/bytes.</param>
		public Base64(int numberToBreak = 0, string lineBreaker = "\r\n")
		{
			lineNumberToBreak = numberToBreak;
			lineBreakString = lineBreaker;
		}
		#endregion

		/// <summary>
		/// Encode the supplied data.
		/// </summary>
		/// <param name="data">byte array to encode</param>
		/// <param name="index">index</param>
		/// <param name="length">length to read from the data array.</param>
		/// <returns>Encoded string</returns>
		public string Encode(byte[] data, int index = 0, int length = -1)
		{
			// A length of -1 means to the end of the array from index. A zero or negative length
			// gives an empty string.
			if (length == -1)
			{
				length = data.Length - index;
			}

			if (length <= 0)
				return String.Empty;

			string retValue = Convert.ToBase64String(data, index, length);

			// Output shorter than one line is returned without any break.
			if (lineNumberToBreak == 0 || retValue.Length < lineNumberToBreak)
				return retValue;

			int numOfBreaks = retValue.Length / lineNumberToBreak;
			int leftOver = retValue.Length % lineNumberToBreak;

			// This leaves room for one break more than the number of full lines, for example 10
			// chars at 4 per line gives 2 breaks and 3 reserved.
			int capacity = retValue.Length + ((numOfBreaks + 1) * lineBreakString.Length);
			StringBuilder sb = new StringBuilder(capacity);

			int stringOffset = 0;
			for (int i = 0; i < numOfBreaks; i++)
			{
				sb.Append(retValue.Substring(stringOffset, lineNumberToBreak));
				// No break follows the last full line when nothing is left over, so the result
				// never ends with a break.
				if (leftOver > 0 || i < (numOfBreaks - 1))
					sb.Append(lineBreakString);
				stringOffset = stringOffset + lineNumberToBreak;
			}

			if (leftOver > 0)
			{
				sb.Append(retValue.Substring(stringOffset));
			}

			return sb.ToString();
		}

		///<summary>
		/// Decode the supplied string.
		///</summary>
		/// <param name="data">string to decode.</param>
		///<returns>Decoded bytes</returns>
		public byte[] Decode(string data)
		{
			// Characters outside the Base64 alphabet are dropped first, so line breaks and stray
			// bytes do not make decoding fail.
			string retValue = RemoveInvalidChars(data);

			return Convert.FromBase64String(retValue);
		}

		private string RemoveInvalidChars(string value)
		{
			if (value.Length == 0)
				return value;

			StringBuilder sb = new StringBuilder(value.Length);

			for (int i = 0; i < value.Length; i++)
			{
				// Check to see if legit 8bit char type
				if (value[i] <= 127)
				{
					// Check to see if there's a valid value from the CCITT's
					// BASE64 Alphabet table.
					if ((value[i] >= 'A' && value[i] <= 'Z') ||
						(value[i] >= 'a' && value[i] <= 'z') ||
						(value[i] >= '0' && value[i] <= '9') ||
						(value[i] == '+' || value[i] == '/')
						)
						sb.Append(value[i]);
				}
			}

			// Padding is removed with the other characters and rebuilt here, for example 6 kept
			// characters get 2 "=". A remainder of 1 still cannot be decoded.
			int diff = (sb.Length % 4);
			if (diff > 0)
			{
				int lenToAppend = 4 - diff;
				for (int i = 0; i < lenToAppend; i++)
				{
					sb.Append('=');
				}
			}
			return sb.ToString();
		}

		private string lineBreakString = new string(JalvaRia.Net.Data.StringTrimer.CRLF);
		/// <summary>
		/// The constructor always overwrites both values, so these start values apply to no
		/// instance.
		/// </summary>
		private int lineNumberToBreak = 76;
	}
}
