using System;

namespace JalvaRia.Net.Log
{
	/// <summary>
	/// Class provides event data for the OnNewLogWritten event.
	/// </summary>
	public sealed class LogBuilderEventArgs : EventArgs
	{
		/// <summary>
		/// Creates new intance of  <see cref="LogBuilderEventArgs"/>
		/// </summary>
		/// <param name="content">New log content.</param>
		public LogBuilderEventArgs(string content)
		{
			// The content is one fragment of an entry, such as a time label, a separator or the
			// message text, not a whole line.
			this.Content = content;
		}

		/// <summary>
		/// Gets the new log content.
		/// </summary>
		public string Content
		{
			get { return _Content;  }
			set { _Content = value; }
		}

		#region -- Feilds --
		private string _Content;
		#endregion
	}
}
