using System;
using System.Text;
using System.Collections.Generic;

namespace JalvaRia.Net.Mail
{
	/// <summary>
	/// A reference list.
	/// </summary>
	public class ReferenceList : List<string>
	{
		/// <summary>
		/// Returns a value to be used in the "References" email header.
		/// </summary>
		/// <returns>Header value for "References".</returns>
		
		public string ToHeaderValue()
		{
			// With no references the header value is empty, not "<>".
			if (this.Count == 0)
				return String.Empty;

			StringBuilder refs = new StringBuilder();

			foreach (string reference in this)
			{
				// References are separated by a space, for example "a" and "b" give "<a> <b>" once
				// the trailing space is trimmed.
				refs.Append(String.Format("<{0}> ", reference));
			}

			return refs.ToString().TrimEnd(JalvaRia.Net.Data.StringTrimer.WSP_CRLF);
		}
	}
}
