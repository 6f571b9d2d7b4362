using System;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections.Specialized;

using JalvaRia.Net.Data;

namespace JalvaRia.Net.Mail
{
	/// <summary>
	/// <see cref="ReceivedTimeStamp"/> class provides various functionality for parsing TimeStamp strings.
	/// </summary>
	public class ReceivedTimeStamp
	{
		#region -- Constructors --

		/// <summary>
		/// Creates a new ReceivedTimeStamp object and initializes its internal variables.
		/// </summary>
		public ReceivedTimeStamp()
		{
		}

		/// <summary>
		/// Creates a new ReceivedTimeStamp object initializing its internal variables by parsing the given TimeStamp line.
		/// </summary>
		/// <param name="timeStampLine">The time stamp line to parse.</param>
		public ReceivedTimeStamp( string timeStampLine )
		{
			_Line = timeStampLine;
			Parse();
		}

		#endregion

		#region -- Private methods --
		
		private void Parse()
		{
			_Data.Clear();

			DateTimeOffset d;
			// The date is read from the whole line before anything is cut, so a date that is not
			// found leaves ReceivedDateTime null rather than failing the parse.
			if( GMTDateTime.TryParse( _Line, out d ) ){
				_ReceivedDateTime = d;
			}
			else{
				_ReceivedDateTime = new Nullable<DateTimeOffset>();
			}

			// Only the text before the last semicolon is tokenized, which keeps the trailing date
			// out of the from/by/with values.
			int dateOff = _Line.LastIndexOf(StringTrimer.Semicolon);
			string lineValue = (dateOff == -1 ? _Line : _Line.Substring(0, dateOff));

			string[] items = Tokenize(RemoveCFLW(lineValue));
			ParseItem(items);
		}

		private int IndexOf(string[] array, string searchString, int startIndex)
		{
			for (int i = startIndex; i < array.Length; i++)
			{
				if (String.Compare(array[i], searchString, true) == 0)
					return i;
			}
			return -1;
		}

		private string[] GetItems(string[] items, int startIndex)
		{
			List<string> list = new List<string>();

			int i = startIndex;
			if (i < items.Length)
			{
				list.Add(items[i]);
				i++;
			}

			for (; i < items.Length; i++)
			{
				if (list.Count >= 5)
					break;

				// After the first word, only tokens that open with a parenthesis or bracket are
				// taken as comments on it, and at most five tokens in all are kept.
				if (
					(items[i][0] == '(') ||
					(items[i][0] == '[')
					)
					list.Add(items[i]);
				else
					break;
			}
			return list.ToArray();
		}

		private void ParseItem(string[] items)
		{
			string[] fromToItems = new string[] { "from", "by"};
			int curItemIndex = 0;
			foreach (string fromTo in fromToItems)
			{
				int index = this.IndexOf(items, fromTo, curItemIndex);
				if (index != -1)
				{
					index++;

					string[] values = this.GetItems(items, index);
					_Data[fromTo] = String.Join(" ", values);

					index = index + values.Length;
				}
				// A missing part leaves the start where it was, so "by" is still looked for when
				// "from" is missing, as on a local delivery hop.
				if (index != -1)
					curItemIndex = index;
			}

			ParseKeywordValues(items, curItemIndex);
		}

		private void ParseKeywordValues(string[] items, int startIndex)
		{
			for (int i = 0; i < _Items.Length; i++)
			{
				string key = _Items[i];
				// A start of 0 means no from/by part was found, so the whole token list is searched.
				int index = this.IndexOf(items, key, startIndex);
				if (index != -1)
				{
					index++;
					_Data[key] = GetValue(items, index);
				}
			}
		}

		/// <summary>
		/// A value runs from startIndex up to the next keyword in _Items or the end of the list,
		/// for example "with ESMTP id abc" gives "ESMTP" for "with".
		/// </summary>
		private string GetValue(string[] items, int startIndex)
		{
			int endIndex = -1;
			for (int i = startIndex; i < items.Length; i++)
			{
				string item = items[i];
				if (ArrayUtils.Find(_Items, key => String.Compare(key, item, true) == 0) != null)
				{
					endIndex = i;
					break;
				}
			}
			if (endIndex == -1)
				endIndex = items.Length;

			return String.Join(" ", items, startIndex, (endIndex - startIndex));
		}

		/// <summary>
		/// Each run of spaces, tabs, CR or LF becomes a single space, and trailing whitespace is
		/// trimmed, so folded header lines join into one line.
		/// </summary>
		private string RemoveCFLW(string value)
		{
			StringBuilder sb = new StringBuilder();
			bool sp = false;
			for (int i = 0; i < value.Length; i++)
			{
				if (Array.IndexOf(StringTrimer.WSP_CRLF, value[i]) >= 0)
				{
					sp = true;
					continue;
				}
				if (sp)
				{
					sb.Append(StringTrimer.SP);
					sp = false;
				}
				sb.Append(value[i]);
			}

			return sb.ToString().TrimEnd(StringTrimer.WSP_CRLF);
		}

		private string[] Tokenize(string value)
		{
			List<string> list = new List<string>();

			int i = 0;
			while (i < value.Length)
			{
				#region -- Remove leading white space --
				if (value[i] == ' ' || value[i] == '\t')
				{
					i++;
					continue;
				}
				#endregion

				int length;
				switch (value[i])
				{
					case '(':
					case '[':
						// For a parenthesis the returned index is one past the matching close, so
						// the token keeps its closing character and the following space is
						// skipped.
						length = QuotedIndexOf(ref value, i + 1, value[i], value[i] == '(' ? ')' : ']');
						break;
					default:
						length = value.IndexOfAny(StringTrimer.WSP_CRLF, i + 1);
						break;
				}

				if (length == -1)
				{
					list.Add(value.Substring(i));
					break;
				}

				list.Add(value.Substring(i, length - i));
				i = length + 1;
			}
			
			return list.ToArray();
		}

		/// <summary>
		/// Counts nesting from one, so "(a (b) c)" ends at the outer close. A quote or unquote
		/// right after a backslash is not counted.
		/// </summary>
		private static int QuotedIndexOf( ref string value, int startIndex, char quote = '(', char unquote = ')')
		{
			int count = 1;
			int index = -1;
			char[] searchChars = new char[] { quote, unquote };
			while( startIndex < value.Length && (index = value.IndexOfAny( searchChars, startIndex )) != -1 ){
				char c = value[index];
				startIndex = ++index;

				// The test needs startIndex greater than 2, so a backslash at position zero never
				// escapes.
				if( startIndex - 2 > 0 && value[startIndex - 2] == '\\' ){
					continue;
				}

				if( c == quote ){
					count++;
				}
				else{
					count--;
				}

				if( count == 0){
					break;
				}
			}

			return index;
		}

		private string[] SplitNameAndAddress(string value)
		{
			string name = String.Empty;
			string address = String.Empty;

			if (StringUtils.IsNullOrBlank(value))
				return new string[] { name, address };

			string[] elements = Tokenize(value);
			if (elements.Length > 0)
				name = elements[0];

			// When the name itself carries a bracket it may hold the address, so the search starts
			// at the name's own token.
			int addressIndex = name.IndexOf('[') != -1 ? 0 : 1;
			for (; addressIndex < elements.Length; addressIndex++)
			{
				address = GetIpAddress(elements[addressIndex]);
				// An "IPv6:" prefix is removed before IPAddress.TryParse, which would not accept
				// it.
				if(string.Compare("IPv6:", 0, address, 0, "IPv6:".Length, true) == 0)
					address = address.Substring("IPv6:".Length);
				// A token that is no IP address is not kept, so on no match the address is empty.
				if (IPAddress.TryParse(address, out IPAddress tryIP)){
					break;
				}
				address = String.Empty;
			}
			return new string[] { name, address };
		}

		private string GetIpAddress(string value)
		{
			string address = String.Empty;

			// Outer brackets and parentheses are trimmed first, then the first token that starts
			// with "[" and closes with "]" is taken without its brackets.
			string[] items = Tokenize(value.Trim(StringTrimer.BracketAndParentheses));
			foreach (string item in items)
			{
				address = item;
				if (address.Length > 2 && address[0] == '[')
				{
					int start = address.IndexOf(']', 1);
					if (start != -1)
					{
						address = address.Substring(1, start - 1);
						break;
					}
				}
			}
			address = address.Trim(StringTrimer.SemicolonAndBrackets);
			return address;
		}

		#endregion

		#region -- Properties --

		/// <summary>
		/// Gets or sets the date and time stored in the TimeStamp, or null if none was found.
		/// </summary>
		/// <value>DateTimeOffset or null</value>
		public DateTimeOffset? ReceivedDateTime
		{
			get
			{
				return _ReceivedDateTime;
			}
			set
			{
				_ReceivedDateTime = value;
			}
		}

        /// <summary>
        /// Gets the destination part of TimeStamp. This may be a computer, 
        /// service name or domain name. If no destination is available, 
        /// String.Empty is returned.
        /// </summary>
        /// <value>destination</value>
        public string Destination
		{
			get
			{
				if (_Destination == null)
					_Destination = _Data["by"];

				if (_Destination != null)
					return _Destination;

				return String.Empty;
			}
			set
			{
				_Destination = value;
			}
		}

		/// <summary>
		/// Gets the remote domain part of the timestamp. Remote domain is the node 
		/// that sent the email. If no remote domain available, it returns 
		/// String.Empty.
		/// </summary>
		/// <value>remote domain</value>
		public string RemoteDomain
		{
            get
            {
                // The parsed value is cached on first read, so later changes to _Data are not seen
                // until the property is set again.
                return _RemoteDomain ?? (_RemoteDomain = SplitNameAndAddress(_Data["from"])[0]) ?? String.Empty;
            }
            set
            {
                _RemoteDomain = value;
            }
        }

		/// <summary>
		/// Address of the remote domain.
		/// RemoteDomain may or may not be an IP address. If not, 
		/// the RemoteAddress is returned as an IP address 
		/// inside the brackets in the form of ip address 
		/// value.  If no address value available, empty string is returned.
		/// </summary>
		/// <value>remote address</value>
		public String RemoteAddress
		{
			get
			{
				return _RemoteAddress ?? (_RemoteAddress = SplitNameAndAddress(_Data["from"])[1]) ?? String.Empty;
			}
			set
			{
				_RemoteAddress = value;
			}
		}

        /// <summary>
        /// Gets the Local domain of the timestamp, local here refers to the 
        /// receiving end of the Email transaction. String.Empty if not present.
        /// </summary>
        /// <value>local domain</value>
        public string LocalDomain
        {
            get
            {
                if (_LocalDomain == null)
                {
                    // The "by" part is split the same way as "from", giving the receiving host's
                    // name and address.
                    _LocalDomain = SplitNameAndAddress(_Data["by"])[0];
                }

                if (_LocalDomain != null)
                    return _LocalDomain;

                return String.Empty;
            }
            set
            {
                _LocalDomain = value;
            }
        }

        /// <summary>
        /// Gets the local address of the timestamp. Receiving end address for the 
        /// email transaction. If not present, returns String.Empty.
        /// </summary>
        /// <value>local address</value>
        public string LocalAddress
        {
            get
            {
                if (_LocalAddress == null)
                {
                    _LocalAddress = SplitNameAndAddress(_Data["by"])[1];
                }

                if (_LocalAddress != null)
                    return _LocalAddress;

                return String.Empty;
            }
            set
            {
                _LocalAddress = value;
            }
        }

        /// <summary>
        /// Gets the protocol used in the email transaction, String.Empty if the 
        /// protocol is missing.
        /// </summary>
        /// <value>protocol</value>
        public string Protocol
		{
			get
			{
				if (_Protocol == null)
				{
					_Protocol = _Data["with"];
				}

				if (_Protocol != null)
					return _Protocol;

				return String.Empty;
			}
			set
			{
				_Protocol = value;
			}
		}

		/// <summary> 
		/// Gets the Automatic Relay Link of the timestamp. 
		/// If not found, String.Empty is returned
		///</summary>
		/// <value>ARPA link</value>
		public String Link
		{
			get
			{
				if (_Link == null)
				{
					_Link = _Data["via"];
				}

				if (_Link != null)
					return _Link;

				return String.Empty;
			}
			set
			{
				_Link = value;
			}
		}

        /// <summary>
        /// Gets the id of the timestamp.  Returns String.Empty if not 
        /// present.
        /// </summary>
        /// <value>id</value>
        public string Id
        {
            get
            {
                if (_Id == null)
                {
                    _Id = _Data["id"];
                }

                if (_Id != null)
                    return _Id;

                return String.Empty;
            }
            set
            {
                _Id = value;
            }
        }
		#endregion

		#region -- Fields --

		private DateTimeOffset? _ReceivedDateTime = null;
		private String _Destination = null;
		private String _RemoteDomain = null;
		private String _RemoteAddress = null;
		private String _LocalDomain = null;
		private String _LocalAddress = null;
		private String _Protocol = null;
		private String _Link = null;
		private String _Id = null;

		private string _Line = String.Empty;
		private NameValueCollection _Data = new NameValueCollection();
		/// <summary>
		/// These keywords both mark where a value starts and end the value before them, so their
		/// order here does not matter.
		/// </summary>
		private static readonly string[] _Items = new string[] { "with", "via", "for", "id"};
		#endregion
	}
}
