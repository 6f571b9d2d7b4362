using System.IO;

namespace JalvaRia.Net.Data
{
	/// <summary>
	/// For removing and adding double dot implemetation.
	/// </summary>
	public class DoubleDot
	{
		#region static public byte[] Add(byte[] input)

		/// <summary>
		/// Adds double dot to specified data.
		/// </summary>
		/// <param name="input">Input data.</param>
		/// <returns>Returns dotted data.</returns>
		static public byte[] Add(byte[] input)
		{
			MemoryStream retVal = new MemoryStream();
			for(int i=0;i<input.Length;i++)
			{						
				// A leading dot at the start of data or right after LF gets another dot written
				// before it. Example: ".x\n.." becomes "..x\n...".
				if(i == 0 || input[i-1] == '\n')
				{
					if(input[i] == '.')
						retVal.WriteByte((byte)'.');
				}

				retVal.WriteByte(input[i]);
			}

			return retVal.ToArray();
		}

		#endregion

		#region static public byte[] Remove(byte[] input)

		/// <summary>
		/// Removes double dot from the specified data.
		/// </summary>
		/// <param name="input">Input data.</param>
		/// <returns>Returns converted data.</returns>
		static public byte[] Remove(byte[] input)
		{
			MemoryStream retVal = new MemoryStream();
			for(int i=0;i<input.Length;i++)
			{
				if(i==0 || input[i-1] == '\n')
				{
					// Drops a leading dot and writes the byte after it as is, which also consumes
					// the newline check for that byte. Example: "..x" becomes ".x".
					if(input[i] == '.')
					{
						i++;
						if(i < input.Length)
							retVal.WriteByte(input[i]);
					}
					else
						retVal.WriteByte(input[i]);
				}
                else
                {
                    retVal.WriteByte(input[i]);
                }
			}

			return retVal.ToArray();
		}
		#endregion
	}
}
