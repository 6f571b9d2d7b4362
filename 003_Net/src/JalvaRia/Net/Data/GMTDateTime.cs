using System;

namespace JalvaRia.Net.Data
{
	/// <summary>
	/// Summary description for GMTDateTime.
	/// </summary>
	public class GMTDateTime
	{
		#region static public DateTimeOffset Parse(string input)
		
		/// <summary>
		/// Converts the string representation of a date and time to its <b>DateTimeOffset</b> equivalent.
		/// Example : Parse("11 Jun 2004 12:25:20 +0000");
		/// </summary>
		/// <param name="input">GMT/EST5EDT date and time string. Example : 11 Jun 2004 12:25:20 +0000")</param>
		/// <returns>Returns DateTimeOffset.</returns>
		public static DateTimeOffset Parse(string input)
		{
			// Check if time formats is like '11 Jun 2004 12:25:20 +0000 (UT)', (UT) not used,must remove it.
            string temp = input.Trim();
            // The character set is a space and a tab. It looks at the last word to decide how to
            // append or fix the zone.
            int startIndex = temp.LastIndexOfAny(" 	".ToCharArray());
            if (startIndex != -1)
            {
                // Temp string.
                string word = temp.Substring(startIndex + 1).Trim();
                // A last word containing a colon is the time itself, so no zone was given and
                // +0000 is added.
                if (word.IndexOf(":") != -1)
                {
                    temp += " +0000";
                }
                else if (string.Compare(word, "(EST)", true) == 0)
                {
                    // Named zones in parentheses become numeric offsets: (EST) is -0500, (EDT) is
                    // -0400.
                    temp = temp.Substring(0, startIndex).Trim();
                    temp += " -0500";
                }
                else if (string.Compare(word, "(EDT)", true) == 0)
                {
                    temp = temp.Substring(0, startIndex).Trim();
                    temp += " -0400";
                }
                // We have ( )
                else if (word.Length > 0 && word[0] == '(')
                {
                    temp = temp.Substring(0, startIndex).Trim();
                }
                // This must be date time part
                else if (word.IndexOfAny("+-".ToCharArray()) == -1)
                {
                    // A last word without + or - is rejoined with a single space; a numeric offset
                    // like +0200 is left in place.
                    temp = temp.Substring(0, startIndex).Trim();
                    temp += " ";
                    temp += word;
                }
            }

            // Throws FormatException if the fixed-up string still cannot be parsed, and null input
            // throws at Trim.
            return DateTimeOffset.Parse(temp);
		}
		#endregion

		#region static public bool TryParse(string input,out DateTimeOffset result)
		
		/// <summary>
		/// Converts the specified string representation of a date and time to its <b>DateTimeOffset</b> equivalent 
		/// and returns a value that indicates whether the conversion succeeded.
		/// </summary>
		/// <param name="input">GMT/EST5EDT date and time string.</param>
		/// <param name="result"></param>
		/// <returns>true if input was converted successfully; otherwise, false.</returns>
		/// <see cref="Parse"></see>
		public static bool TryParse(string input,out DateTimeOffset result)
		{
            string temp = input;

            // Skip everything up to the last ';'
            int startIndex = temp.LastIndexOf(';');
            if (startIndex != -1)
            {
                temp = temp.Substring(startIndex + 1);
            }

			// Check if time formats is like '11 Jun 2004 12:25:20 +0000 (UT)', (UT) not used,must remove it.
            temp = temp.Trim();
            startIndex = temp.LastIndexOfAny(" 	".ToCharArray());
            if (startIndex != -1)
            {
                // Temp string.
                string word = temp.Substring(startIndex + 1).Trim();
                if (word.IndexOf(":") != -1)
                {
                    temp += " +0000";
                }
                else if (string.Compare(word, "(EST)", true) == 0)
                {
                    temp = temp.Substring(0, startIndex).Trim();
                    temp += " -0500";
                }
                else if (string.Compare(word, "(EDT)", true) == 0)
                {
                    temp = temp.Substring(0, startIndex).Trim();
                    temp += " -0400";
                }
                else if (string.Compare(word, "(UT)", true) == 0)
                {
                    temp = temp.Substring(0, startIndex).Trim();
                    temp += " +0000";
                }
                // We have ( )
                else if (word.Length > 0 && word[0] == '(')
                {
                    temp = temp.Substring(0, startIndex).Trim();
                }
                // This must be date time part
                else if (word.IndexOfAny("+-".ToCharArray()) == -1)
                {
                    temp = temp.Substring(0, startIndex).Trim();
                    temp += " ";
                    temp += word;
                }
            }

            return DateTimeOffset.TryParse(temp,out result);
		}
		#endregion


        #region static public string GetString()

        /// <summary>
		/// Gets current date and time as RFC 2822 string format.
		/// </summary>
		static public string GetString()
		{
			return GMTDateTime.GetString(DateTimeOffset.Now);
		}
		#endregion

		#region static public string GetString(DateTimeOffset dateTimeOffset)

		/// <summary>
		/// Converts DateTimeOffset to RFC 2822 date time string format.		
		/// </summary>
		static public string GetString(DateTimeOffset dateTimeOffset)
		{
			// Hour, minute, second and offset are zero-padded, and the offset carries its sign
			// once. Example: 9:05:03 at -0130 gives "09:05:03 -0130".
			return 	string.Format("{0}, {1} {2} {3} {4:00}:{5:00}:{6:00} {7}{8:00}{9:00}",
				DayOfWeek[(int)dateTimeOffset.DayOfWeek],
				dateTimeOffset.Day,
				Months[dateTimeOffset.Month - 1],
				dateTimeOffset.Year,
				dateTimeOffset.Hour,
				dateTimeOffset.Minute,
				dateTimeOffset.Second,
				dateTimeOffset.Offset.TotalMinutes >= 0 ? "+" : "-",// Offset +/-
				Math.Abs((int)(dateTimeOffset.Offset.TotalMinutes / 60D)),
				Math.Abs(dateTimeOffset.Offset.TotalMinutes % 60D));
		}
		#endregion

		/// <summary>
		/// Standard DateTimeOffset.DayOfWeek string values.
		/// </summary>
		static public readonly string[] DayOfWeek = new string[]{
			"Sun",
			"Mon",
			"Tue",
			"Wed",
			"Thu",
			"Fri",
			"Sat"
		};

		/// <summary>
		/// Standard DateTimeOffset.Months string values.
		/// </summary>
		static public readonly string[] Months = new string[]{
			"Jan",
			"Feb",
			"Mar",
			"Apr",
			"May",
			"Jun",
			"Jul",
			"Aug",
			"Sep",
			"Oct",
			"Nov",
			"Dec"
		};
	}
}
