using System;

namespace JalvaRia.Net.Client.Smtp
{
	/// <summary>
    /// A <see cref="System.EventArgs"/> class and it's derivatives that report that a SMTP client operation has complete.
	/// </summary>
	public sealed class SmtpCommonEventArgs : EventArgs
	{
		#region Fields

		/// <summary>
        /// Determines whether terminate the current Smtp operation or not.
		/// </summary>
		private bool _isTerminateOperation;

		#endregion
	

        #region Constructor

		/// <summary>
		/// Constructs an instance of <see cref="SmtpCommonEventArgs"/>.
		/// </summary>
		public SmtpCommonEventArgs()
		{
            // A handler that leaves this unchanged lets the operation continue.
            this.IsTerminateOperation = false;
		}

		/// <summary>
		/// Constructs an instance of <see cref="SmtpCommonEventArgs"/>.
		/// </summary>
		/// <param name="isTerminateOperation">true if terminate the sending operation.</param>
		public SmtpCommonEventArgs(bool isTerminateOperation)
		{
            // Lets the raiser pre-set the request to stop, which a handler can still clear.
            this.IsTerminateOperation = isTerminateOperation;
		}

        #endregion

		#region Instance Methods

		/// <summary>
		/// Gets or sets a boolean to indicate whether terminate the current Smtp operation or not.
		/// </summary>
		public bool IsTerminateOperation
        {
            get { return _isTerminateOperation; }
            set { _isTerminateOperation = value; }
        }

		#endregion	

	}
}
