/*
 * Sends a mail message through a new SmtpSession, either synchronously or through a Begin/End
 * pair, and re-raises every session event from the client. Each send creates its own session,
 * connects its events to private relay handlers and hands over the log builder. It then runs
 * Connect, Authenticate and Send in that order. The asynchronous path stores an SmtpSendOperation
 * in the async result's Tag and starts with BeginConnect. EndSendMail waits on that result, then
 * either rethrows its stored exception or returns the operation's session.
 */
using System;
using JalvaRia.Net.Mail;
using JalvaRia.Net.Log;

namespace JalvaRia.Net.Client.Smtp
{
    public sealed class SmtpClient
    {
        /// <summary>
        /// These events mirror the session's events of the same names; subscribers get the client,
        /// not the session, as the sender.
        /// </summary>
        public event EventHandler<SmtpCommonEventArgs> OnIdle;
        public event EventHandler<SmtpCommonEventArgs> AfterTcpConnected;
        public event EventHandler<SmtpCommonEventArgs> AfterConnected;
        public event EventHandler<SmtpCommonEventArgs> BeforeEnableSsl;
        public event EventHandler<SmtpCommonEventArgs> AfterSslEnabled;
        public event EventHandler<SmtpCommonEventArgs> AfterAuthenticated;
        public event EventHandler<SmtpSendingDataStreamEventArgs> BeforSendingDataStream;
        public event EventHandler<SmtpSendingDataStreamEventArgs> OnSendingDataStream;
        public event EventHandler AfterQuit;
        public event EventHandler<ValidateSslPolicyEventArgs> OnValidateSslPolicy;
        public event EventHandler<RecipientErrorEventArgs> OnRecipientError;


        /// <summary>
        /// Must run before Connect so that the earliest events, such as AfterTcpConnected, already
        /// reach client subscribers. The log builder is assigned here, so setting LogBuilder
        /// afterwards does not reach a session that already exists.
        /// </summary>
        private void SetEventHandlers(SmtpSession session)
        {
            session.LogBuilder = this.LogBuilder;
            session.AfterAuthenticated += new EventHandler<SmtpCommonEventArgs>(AfterAuthenticatedProcess);
            session.AfterConnected += new EventHandler<SmtpCommonEventArgs>(AfterConnectedProcess);
            session.AfterQuit += new EventHandler(AfterQuitProcess);
            session.AfterSslEnabled += new EventHandler<SmtpCommonEventArgs>(AfterSslEnabledProcess);
            session.AfterTcpConnected += new EventHandler<SmtpCommonEventArgs>(AfterTcpConnectedProcess);
            session.BeforeEnableSsl += new EventHandler<SmtpCommonEventArgs>(BeforeEnableSslProcess);
            session.BeforSendingDataStream += new EventHandler<SmtpSendingDataStreamEventArgs>(BeforSendingDataStreamProcess);
            session.OnIdle += new EventHandler<SmtpCommonEventArgs>(OnIdleProcess);
            session.OnRecipientError += new EventHandler<RecipientErrorEventArgs>(OnRecipientErrorProcess);
            session.OnSendingDataStream += new EventHandler<SmtpSendingDataStreamEventArgs>(OnSendingDataStreamProcess);
            session.OnValidateSslPolicy += new EventHandler<ValidateSslPolicyEventArgs>(OnValidateSslPolicyProcess);

        }

        #region Event Process

        /// <summary>
        /// Each relay raises its client event only when it has subscribers, and passes the
        /// session's own args object on unchanged.
        /// </summary>
        private void OnIdleProcess(object sender, SmtpCommonEventArgs e)
        {
            if (OnIdle != null)
                OnIdle(this, e);
        }
        private void AfterTcpConnectedProcess(object sender, SmtpCommonEventArgs e)
        {
            if (AfterTcpConnected != null)
                AfterTcpConnected(this, e);
        }
        /// <summary>
        /// Because the same args instance is forwarded, whatever a subscriber sets on e is what the
        /// session sees when this handler returns.
        /// </summary>
        private void OnValidateSslPolicyProcess(object sender, ValidateSslPolicyEventArgs e)
        {

            if (OnValidateSslPolicy != null)
                OnValidateSslPolicy(this, e);
        }

        private void BeforeEnableSslProcess(object sender, SmtpCommonEventArgs e)
        {
            if (BeforeEnableSsl != null)
                BeforeEnableSsl(this, e);
        }

        private void AfterSslEnabledProcess(object sender, SmtpCommonEventArgs e)
        {
            if (AfterSslEnabled != null)
                AfterSslEnabled(this, e);
        }

        private void AfterConnectedProcess(object sender, SmtpCommonEventArgs e)
        {
            if (AfterConnected != null)
                AfterConnected(this, e);
        }

        private void AfterAuthenticatedProcess(object sender, SmtpCommonEventArgs e)
        {
            if (AfterAuthenticated != null)
                AfterAuthenticated(this, e);
        }

        private void AfterQuitProcess(object sender, EventArgs e)
        {
            if (AfterQuit != null)
                AfterQuit(this, e);
        }

        private void BeforSendingDataStreamProcess(object sender, SmtpSendingDataStreamEventArgs e)
        {
            if (BeforSendingDataStream != null)
                BeforSendingDataStream(this, e);
        }

        private void OnSendingDataStreamProcess(object sender, SmtpSendingDataStreamEventArgs e)
        {
            if (OnSendingDataStream != null)
                OnSendingDataStream(this, e);
        }

        private void OnRecipientErrorProcess(object sender, RecipientErrorEventArgs e)
        {
            if (this.OnRecipientError != null)
                this.OnRecipientError(this, e);
        }

        #endregion

        /// <summary>
        /// Caller-owned value; nothing in this class reads or writes it.
        /// </summary>
        private object tag;

        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        private SimpleLogBuilder _builder;

        /// <summary>
        /// Handed to every session created afterwards; it may be null.
        /// </summary>
        public SimpleLogBuilder LogBuilder
        {
            get { return _builder; }
            set { _builder = value; }
        }

        /// <summary>
        /// Runs every stage in order on the calling thread; an exception from any stage closes the
        /// session and propagates, skipping Quit.
        /// </summary>
        public void SendMail(SmtpServer server, MailMessage mail)
        {
            SmtpSession session = new SmtpSession(server);
            SetEventHandlers(session);
            try
            {
                session.Connect();
                session.Authenticate();
                session.Send(mail);
            }
            catch
            {
                session.Close();
                throw;
            }
            // Reached only when every stage succeeded; Quit comes before Close so the server gets
            // a proper end of session.
            session.Quit();
            session.Close();

        }

        /// <summary>
        /// When keepConnectionOpen is true the returned session stays connected and the caller
        /// becomes responsible for Quit and Close. A failing stage closes the session either way.
        /// </summary>
        public SmtpSession SendMail(SmtpServer server, MailMessage mail,bool keepConnectionOpen)
        {
            SmtpSession session = new SmtpSession(server);

            SetEventHandlers(session);

            // On failure the session is closed and the exception rethrown, so no half-open session
            // is returned.
            try
            {
                session.Connect();
                session.Authenticate();
                session.Send(mail);
            }
            catch
            {
                session.Close();
                throw;
            }
            // With false this behaves like the two-argument overload, except that the already
            // closed session is still returned.
            if (!keepConnectionOpen)
            {
                session.Quit();
                session.Close();
            }

            return session;

        }

        public IAsyncResult BeginSendMail(SmtpServer server, MailMessage mail, bool keepConnectionOpen, AsyncCallback requestCallback, object state)
        {
            SmtpSession session = new SmtpSession(server);
            SetEventHandlers(session);

            SimpleAsyncResult result = new SimpleAsyncResult(requestCallback, state);
            // The flag is inverted here: true tells the operation to quit and close once sending
            // is done.
            SmtpSendOperation operation = new SmtpSendOperation(session, mail, !keepConnectionOpen);
            result.Tag = operation;

            // Only the connect step starts here, and the method returns without waiting for it.
            // Later stages are driven from SmtpSendOperation.OnConnected, which gets this result
            // as state and finds the operation through its Tag.
            session.BeginConnect(new AsyncCallback(SmtpSendOperation.OnConnected), result);

            return result;
        }

        /// <summary>
        /// The argument must be the result from BeginSendMail, because its Tag is cast back to
        /// SmtpSendOperation. Completion is awaited through the wait handle.
        /// </summary>
        public SmtpSession EndSendMail(IAsyncResult asyncResult)
        {
            SimpleAsyncResult r = asyncResult as SimpleAsyncResult;

            if (!r.IsCompleted)
            {
                r.AsyncWaitHandle.WaitOne();
            }

            // An exception stored during the asynchronous stages surfaces here rather than on the
            // thread that ran them.
            if (r.Exception != null)
            {
                throw r.Exception;
            }


            // With keepConnectionOpen true this session is still connected, and Quit and Close are
            // the caller's job.
            return (r.Tag as SmtpSendOperation).Session;


        }






    }
}
