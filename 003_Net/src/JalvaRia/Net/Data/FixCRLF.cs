namespace JalvaRia.Net.Data
{
	/// <summary>
	/// FixCRLF converts newlines LF to CRLF(mail newline), and removes CRLF if not really should be there.
	/// </summary>
	public class FixCRLF
	{
		#region static public byte[] Fix(byte[] input)

		/// <summary>
		/// Fixes newlines to mail compatible newlines.
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		static public byte[] Fix(byte[] input)
		{
            // Null or empty input is returned unchanged, and so is input that needs no change.
            if (input == null)
            {
                return input;
            }

            if (input.Length == 0)
            {
                return input;
            }

			// First pass only computes the output size: +1 for each bare LF, -1 for each lone CR,
			// which gets dropped. Example: "a\nb\r" is 4 bytes and gives 4 bytes, "a\r\nb".
			int newLen = input.Length;
			bool retVal = false;
			for(int i=0;i<input.Length;i++)
			{
				if(input[i] == '\n')
				{
					// First byte or byte before isn't \r
					if(i==0 || input[i-1] != '\r')
					{
						newLen++;
						retVal = true;
					}
				}
				// Last byte or next byte isn't \n
				else if(input[i] == '\r' && (i == input.Length - 1 || input[i+1] != '\n'))
				{
					newLen--;
					retVal = true;
				}
			}

			// When nothing changes, the same array instance is returned, not a copy.
			if(!retVal)
			{
				return input;
			}

			// Fix new lines
			byte[] retData = new byte[newLen];
			int retDataIndex = 0;
			for(int i=0;i<input.Length;i++)
			{
				byte b = input[i];
				// Lone \r: last byte or next byte isn't \n
                if (b == '\r' && (i == input.Length - 1 || input[i + 1] != '\n'))
				{
					continue;
				}

				if(b == '\n')
				{
					// First byte or byte before isn't \r
					if(i==0 || input[i-1] != '\r')
					{
						retData[retDataIndex++] = (byte)'\r';
						retData[retDataIndex++] = (byte)'\n';
						continue;
					}
				}
			
				retData[retDataIndex++] = b;
			}

			return retData;
		}

		#endregion
	}
}
