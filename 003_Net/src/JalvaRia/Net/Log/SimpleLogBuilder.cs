using System;
using System.Text;

namespace JalvaRia.Net.Log
{
	/// <summary>
	/// Provides logging facility for Smtp and Pop3 communications.
	/// </summary>
	public class SimpleLogBuilder
	{
		#region -- Event(s) --
		/// <summary>
		/// Event handler raised when new log entry is written in to the log.
		/// </summary>
		public event EventHandler<LogBuilderEventArgs> OnNewLogWritten;
		#endregion

		#region -- Constructor(s) --
		/// <summary>
		/// Creates new instance of <see cref="SimpleLogBuilder"/> and initializes required variables.
		/// </summary>
		public SimpleLogBuilder()
		{ }
		#endregion

		#region -- Function(s) --

		/// <summary>
		/// Writes given message with its corresponding parameters to the log buffer.
		/// </summary>
		/// <param name="format">String to print.</param>
		/// <param name="args">Arguments for the given format string.</param>
		public void Write(string format, params object[] args)
		{
			if (args != null)
			{
				if (args.Length > 0)
				{
					// Formatting runs only when arguments are given, so a text with braces and no
					// arguments is written unchanged.
					format = String.Format(format, args);
				}
			}

			// The lock keeps the pieces of one entry together when several threads write at once.
			// Event handlers also run inside it.
			lock (this)
			{
				// An empty message adds only a line break, with no time stamp and no event.
				if (format.Length == 0)
				{
					_LogBuilder.Append(JalvaRia.Net.Data.StringTrimer.CRLF);
					return;
				}

				DateTime now = DateTime.Now;
				// The first entry after creation or Clear writes a header line holding the full
				// date.
				if (_LogBuilder.Length == 0)
				{
					_LogBuilder.Append("---------------------------------------");
					if (OnNewLogWritten != null)
						OnNewLogWritten(this, new LogBuilderEventArgs("Log started at "));

					string text = $"{now.Year}/{now.Month}/{now.Day} {now.Hour}:{now.Minute}:{now.Second}:{now.Millisecond}";

					_LogBuilder.Append(text);
					if (OnNewLogWritten != null)
						OnNewLogWritten(this, new LogBuilderEventArgs(text));

					_LogBuilder.Append(JalvaRia.Net.Data.StringTrimer.CRLF);
					if (OnNewLogWritten != null)
						OnNewLogWritten(this, new LogBuilderEventArgs("---------------------------------------"));
				}

				string label = $"{now.Hour}:{now.Minute}:{now.Second}:{now.Millisecond} ";
				_LogBuilder.Append(label);
				if (OnNewLogWritten != null)
					OnNewLogWritten(this, new LogBuilderEventArgs(label));

				// The buffer gets a space while the event gets ": ", so listeners and Log show
				// different separators.
				_LogBuilder.Append(JalvaRia.Net.Data.StringTrimer.SP);
				if (OnNewLogWritten != null)
					OnNewLogWritten(this, new LogBuilderEventArgs(": "));

				_LogBuilder.Append(format);
				if (OnNewLogWritten != null)
					OnNewLogWritten(this, new LogBuilderEventArgs(format));

				_LogBuilder.Append(JalvaRia.Net.Data.StringTrimer.CRLF);
				OnNewLogWritten?.Invoke(this, new LogBuilderEventArgs("---------------------------------------"));
			}
		}

		/// <summary>
		/// Returns log content.
		/// </summary>
		public string Log
		{
			// Read under the writers' lock, so a concurrent Write or Clear is not seen half done.
			get { lock (this) { return _LogBuilder.ToString(); } }
		}

		/// <summary>
		/// Clears log.
		/// </summary>
		public void Clear()
		{
			lock (this)
			{
				_LogBuilder.Remove(0, _LogBuilder.Length);
			}
		}
		#endregion

		#region -- Field(s) --

		private StringBuilder _LogBuilder = new StringBuilder();
		#endregion
	}
}
