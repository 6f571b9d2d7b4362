namespace JalvaRia.Net.Client.Smtp
{
    /// <summary>
    /// Represent the current status of the smtp session
    /// </summary>
    public class SmtpSessionStatus
    {
        /// <summary>
        /// the number of message processed in the lastest send or send async operation
        /// </summary>
        private int _totalMessageSent = 0;
        /// <summary>
        /// the total number of recipient processed in the lastest send or send async operation
        /// </summary>
        private int _totalRecipientSent = 0;
        /// <summary>
        /// the number of recipients sent in the last message processed
        /// </summary>
        private int _totalRecipientSentInLastMessage = 0;
        /// <summary>
        /// the ip or the domain  address of the smtp server
        /// </summary>
        private string _currentServer = string.Empty;
        /// <summary>
        /// the port of the smtp server
        /// </summary>
        private int _currentPort = 0;
        /// <summary>
        /// indcates whether the connection is ssl enabled
        /// </summary>
        private bool _isSslEnabled = false;
        /// <summary>
        /// indicates is the connection is started
        /// </summary>
        private bool _isConnected = false;
        /// <summary>
        /// indicates whether the server allows message to be sent only after the application has finished
        /// sending the message using a call to Write with the end-of-data string(&lt;CR> &lt;LF> '.' &lt;CR> &lt;LF> ).
        /// This value will be set to false if the application chooses premature commit by using Flush or Close method.
        /// </summary>
        private bool _isResetSentAfterDataSent = false;
        /// <summary>
        /// indicating whether the user has been authenticated with the server or not
        /// </summary>
        private bool _isUserAuthenticated = false;
        /// <summary>
        /// the number of message processed in the lastest send or send async operation
        /// </summary>
        public int TotalMessageSent
        {
            // The counters in this class are plain settable values and nothing in this class
            // resets them between send operations.
            get { return _totalMessageSent; }
            set { _totalMessageSent = value; }
        }
        /// <summary>
        /// the total number of recipient processed in the lastest send or send async operation
        /// </summary>
        public int TotalRecipientSent
        {
            get { return _totalRecipientSent; }
            set { _totalRecipientSent = value; }
        }
        /// <summary>
        /// the number of recipients sent in the lastest message processed
        /// </summary>
        public int TotalRecipientSentInLastMessage
        {
            get { return _totalRecipientSentInLastMessage; }
            set { _totalRecipientSentInLastMessage = value; }
        }
        /// <summary>
        /// the ip or the domain  address of the smtp server
        /// </summary>
        public string CurrentServer
        {
            get { return _currentServer; }
            set { _currentServer = value; }
        }
        /// <summary>
        /// the port of the smtp server
        /// </summary>
        public int CurrentPort
        {
            get { return _currentPort; }
            set { _currentPort = value; }
        }
        /// <summary>
        /// indicates whether the current connection is ssl enabled
        /// </summary>
        public bool IsSslEnabled
        {
            // Records whether the current connection uses SSL; nothing in this class checks it
            // against CurrentPort or IsConnected.
            get { return _isSslEnabled; }
            set { _isSslEnabled = value; }
        }
        /// <summary>
        /// indicates whether the connection is started or not
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set { _isConnected = value; }
        }
        /// <summary>
        /// indicates whether the server allows message to be sent only after the application has finished
        /// sending the message using a call to Write with the end-of-data string(&lt;CR> &lt;LF> '.' &lt;CR> &lt;LF> ).
        /// This value will be set to false if the application chooses premature commit by using Flush or Close method.
        /// </summary>
        public bool IsResetSentAfterDataSent
        {
            // Both this flag and IsUserAuthenticated start false and change only through their
            // setters.
            get { return _isResetSentAfterDataSent; }
            set { _isResetSentAfterDataSent = value; }
        }
        /// <summary>
        /// indicating whether the user has been authenticated with the server or not
        /// </summary>
        public bool IsUserAuthenticated
        {
            get { return _isUserAuthenticated; }
            set { _isUserAuthenticated = value; }
        }
    }
}
