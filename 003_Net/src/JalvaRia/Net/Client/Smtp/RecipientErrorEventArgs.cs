using System;
using JalvaRia.Net.Mail;

namespace JalvaRia.Net.Client.Smtp
{
	/// <summary>
	/// A <see cref="System.EventArgs"/> for notifying that an error occured when a email message is sent to a recipient.
    /// You can use this event args instance to terminate current sending operation, skip current recipient and continue to send next recipient.
	/// </summary>
	public sealed class RecipientErrorEventArgs : EventArgs
	{
		#region Fields

		/// <summary>
		/// Who the recipient is.
		/// </summary>
		private MailAddress _recipient; 

		/// <summary>
        /// Determines whether continue to send email message for next recipient.
		/// </summary>
        private bool _isContinueSendNextRecipient;
        /// <summary>
        /// determines whether terminate the sending operation
        /// </summary>
        private bool _isTerminateOperation;

        /// <summary>
        /// the response message which indicates the send email what error occured
        /// </summary>
        private string _responseMessage;

		#endregion
	

        #region Constructor

        /// <summary>
        /// Constructs an instance of <see cref="RecipientErrorEventArgs"/>.
        /// </summary>
        /// <param name="recipient">A <see cref="JalvaRia.Net.Mail.MailAddress"/> object.</param>
        /// <param name="responseMessage">the response message which indicates the send email what error occured</param>
        public RecipientErrorEventArgs(MailAddress recipient, string responseMessage)
		{
			// The recipient and server response are stored as given, with no null check.
			this.Recipient = recipient;
            // Both choices default to false, so a handler that does nothing neither terminates nor
            // asks to continue with the next recipient; the sender decides what that means.
            this.IsTerminateOperation = false;
            this.IsContinueSendNextRecipient = false;
            this.ResponseMessage = responseMessage;
		}

        #endregion

		#region Instance Methods

		/// <summary>
		/// Gets or sets the recipient which is associated with the event.
		/// </summary>
        public MailAddress Recipient
        {
            get{ return _recipient;}
            set{ _recipient = value;}
        }

        /// <summary>
        /// Gets or sets a boolean to indicate whether the  send operation should continue to send email message for next recipient or not.
        /// </summary>
        public bool IsContinueSendNextRecipient
        {
            get { return _isContinueSendNextRecipient; }
            set { _isContinueSendNextRecipient = value; }
        }

        /// <summary>
        /// Gets or sets a boolean to indicate whether terminate the current Smtp operation or not.
        /// </summary>
        public bool IsTerminateOperation
        {
            get { return _isTerminateOperation; }
            set { _isTerminateOperation = value; }
        }

        /// <summary>
        /// Gets or sets the response message which indicates the send email what error occured.
        /// </summary>
        public string ResponseMessage
        {
            get { return _responseMessage; }
            set { _responseMessage = value; }
        }

		#endregion	

	}
}
