using System;

namespace JalvaRia.Net.Client.Smtp
{
    /// <summary>
    /// The sending stream progress changed
    /// </summary>
    public sealed class SmtpSendingDataStreamEventArgs : EventArgs
    {
        #region Fields
        /// <summary>
        /// Determines whether terminate the current SMTP operation or not.
        /// </summary>
        private bool _isTerminateOperation;
        /// <summary>
        /// the total length of email message in bytes
        /// </summary>
        private int _lengthInBytes;
        /// <summary>
        /// the total size of email message have sent in bytes
        /// </summary>
        private int _sentInBytes;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructs an instance of <see cref="SmtpSendingDataStreamEventArgs"/>.
        /// </summary>
        public SmtpSendingDataStreamEventArgs()
        {
            // A handler that leaves this unchanged lets the data transfer continue.
            this.IsTerminateOperation = false;
        }

        /// <summary>
        /// Constructs an instance of <see cref="SmtpSendingDataStreamEventArgs"/>.
        /// </summary>
        /// <param name="isTerminateOperation">true if terminate the sending operation.</param>
        public SmtpSendingDataStreamEventArgs(bool isTerminateOperation)
        {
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

        /// <summary>
        /// the total length of email message in bytes
        /// </summary>
        public int LengthInBytes
        {
            // LengthInBytes and SentInBytes are ints, so they cover messages up to int.MaxValue
            // bytes; nothing here ties SentInBytes to be at most LengthInBytes.
            get { return _lengthInBytes; }
            set { _lengthInBytes = value; }
        }
        /// <summary>
        /// the total size of email message have sent in bytes
        /// </summary>
        public int SentInBytes
        {
            get { return _sentInBytes; }
            set { _sentInBytes = value; }
        }

        #endregion

    }
}
