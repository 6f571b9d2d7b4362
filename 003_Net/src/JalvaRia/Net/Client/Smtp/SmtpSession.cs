using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using JalvaRia.Net.Log;
using JalvaRia.Net.Mail;

namespace JalvaRia.Net.Client.Smtp
{
    /// <summary>
    ///     Provide low-level APIs for sending email messages over SMTP(Simple Mail Transfer Protocol)
    /// </summary>
    public sealed class SmtpSession
    {
        // configurations
        private SmtpServer server;
        private SmtpConnectionType connType = SmtpConnectionType.TryTls;
        private bool pipeliningEnabled = true;

        // transport to the SMTP server
        private SmtpTransport connection;

        // utility variables
        private string lastCommand = string.Empty;
        private string dataSentRsp = string.Empty;

        private Encoding cmdEncoding = Encoding.UTF8;
        private Encoding rspDecoding = Encoding.UTF8;

        // status information
        private readonly SmtpSessionStatus status = new SmtpSessionStatus();
        private bool isExtendedResponse;
        private bool isSslOrTlsEnabled;
        private bool isUserAuthenticated;

        // support classes
        private SimpleLogBuilder logMessageBuilder = new SimpleLogBuilder();
        private SmtpCapabilityCollection capabilities = new SmtpCapabilityCollection();
        private SmtpAuthProviderSelector authProviderSelector = new SmtpAuthProviderSelector();

        // recipients sent in the current message
        private List<MailAddress> rolledbackRecipientList =
            new List<MailAddress>();

        /// <summary>
        ///     Create a session for the specified SMTP server
        /// </summary>
        public SmtpSession(SmtpServer server)
        {
            SetServer(server);
        }

        #region Event-s

        /// <summary>
        ///     Occurs while IDLE
        /// </summary>
        public event EventHandler<SmtpCommonEventArgs> OnIdle;

        /// <summary>
        ///     Occurs each time after TCP connect with SMTP server succeeded
        /// </summary>
        public event EventHandler<SmtpCommonEventArgs> AfterTcpConnected;

        /// <summary>
        ///     Occurs when the session is really connected with SMTP server
        /// </summary>
        public event EventHandler<SmtpCommonEventArgs> AfterConnected;

        /// <summary>
        ///     Occurs before TLS negotiation starts
        /// </summary>
        public event EventHandler<SmtpCommonEventArgs> BeforeEnableSsl;

        /// <summary>
        ///     Occurs when TLS is successfully enabled
        /// </summary>
        public event EventHandler<SmtpCommonEventArgs> AfterSslEnabled;

        /// <summary>
        ///     Occurs when user is logged in
        /// </summary>
        public event EventHandler<SmtpCommonEventArgs> AfterAuthenticated;


        /// <summary>
        ///     Occurs on a new outgoing mail delivery
        /// </summary>
        public event EventHandler<SmtpSendingDataStreamEventArgs> BeforSendingDataStream;

        /// <summary>
        ///     Occurs when data is sent on wire
        /// </summary>
        public event EventHandler<SmtpSendingDataStreamEventArgs> OnSendingDataStream;

        /// <summary>
        ///     Occurs when after quit command
        /// </summary>
        public event EventHandler AfterQuit;

        /// <summary>
        ///     Occurs when on ssl stream certificate validation
        /// </summary>
        public event EventHandler<ValidateSslPolicyEventArgs> OnValidateSslPolicy;

        /// <summary>
        ///     Occurs when on recipient error
        /// </summary>
        public event EventHandler<RecipientErrorEventArgs> OnRecipientError;

        private void OnIdleInternal(object sender, SmtpCommonEventArgs args)
        {
            OnIdle?.Invoke(this, args);
        }
        /// <summary>
        /// Marks the session as disconnected and not encrypted before a new connection is made, so
        /// TLS state from an earlier connection is never carried over.
        /// </summary>
        private void OnNotIdle()
        {
            // must connected or IDLE call is no meaning
            if (server == null) throw new ArgumentException(StringTable.Message(15113));

            // still connected, just idle timeout
            WriteInternalLog(
                string.Format(
                    StringTable.Message(13511),
                    server.Host, server.Port, server.ConnectionType));

            isSslOrTlsEnabled = false;

            Status.IsConnected = false;
        }

        private void OnAfterTcpConnected(object sender, SmtpCommonEventArgs args)
        {
            WriteInternalLog(StringTable.Message(13414));
            AfterTcpConnected?.Invoke(this, args);
        }

        private void OnValidateSslPolicyInternal(object sender, ValidateSslPolicyEventArgs args)
        {
            WriteInternalLog(string.Format(StringTable.Message(13368), args.PolicyErrors));
            OnValidateSslPolicy?.Invoke(this, args);
        }

        /// <summary>
        /// Each On... helper below runs its body once inside while(true) and leaves with break, so
        /// the loop never repeats. A handler that sets IsTerminateOperation aborts the current
        /// operation with an exception.
        /// </summary>
        private void OnBeforeEnableSsl()
        {
            var dbgInfo = StringTable.Message(13330);

            while (true)
            {
                WriteInternalLog(dbgInfo);

                // if event is not registered, just get out
                if (BeforeEnableSsl == null) break;

                // get ready to enable TLS
                var args = new SmtpCommonEventArgs();

                // invoke event-handler(does nothing by default)
                BeforeEnableSsl(this, args);

                if (args.IsTerminateOperation) throw new Exception(StringTable.Message(13782));

                break;
            }
        }
        private void OnAfterSslEnabled()
        {
            var dbgInfo = StringTable.Message(12298);

            while (true)
            {
                WriteInternalLog(dbgInfo);

                // This flag must be set before the EHLO after STARTTLS, because IsNeedEnableTls
                // reads it to avoid negotiating TLS twice.
                isSslOrTlsEnabled = true;

                // Update status
                Status.IsSslEnabled = true;

                // if event is not registered, just get out
                if (AfterSslEnabled == null) break;

                // get information for this event
                var args = new SmtpCommonEventArgs();

                // invoke event-handler(does nothing by default)
                AfterSslEnabled(this, args);

                if (args.IsTerminateOperation) throw new Exception(StringTable.Message(12775));

                break;
            }
        }
        private void OnAfterConnected()
        {
            var dbgInfo = StringTable.Message(12726);

            while (true)
            {
                WriteInternalLog(dbgInfo);

                // IsConnected is set before the AfterConnected event fires, so handlers see the
                // session as connected.
                Status.IsConnected = true;

                // if event is not registered, just get out
                if (AfterConnected == null) break;

                // get information for this event
                var args = new SmtpCommonEventArgs();

                // invoke event-handler(does nothing by default)
                AfterConnected(this, args);

                if (args.IsTerminateOperation) throw new Exception(StringTable.Message(12674));

                break;
            }
        }

        /// <summary>
        /// This only writes a log line when authentication starts. The AfterAuthenticated event is
        /// raised by OnAfterUserAuthenticatedInternal.
        /// </summary>
        private void OnAfterUserAuthenticated()
        {
            WriteInternalLog(StringTable.Message(12622));
        }
        private void OnAfterUserAuthenticatedInternal()
        {
            var dbgInfo = StringTable.Message(12582);

            while (true)
            {
                WriteInternalLog(dbgInfo);

                isUserAuthenticated = true;

                // update status
                Status.IsUserAuthenticated = true;

                // if event is not registered, just get out
                if (AfterAuthenticated == null) break;

                // get information for this event
                var args = new SmtpCommonEventArgs();

                // invoke event-handler(does nothing by default)
                AfterAuthenticated(this, args);

                if (args.IsTerminateOperation) throw new Exception(StringTable.Message(13052));

                break;
            }
        }

        private void OnAfterQuitInternal()
        {
            var dbgInfo = StringTable.Message(12908);

            while (true)
            {
                WriteInternalLog(dbgInfo);

                // if event is not registered, just get out
                if (AfterQuit == null) break;

                // get information for this event
                var args = new SmtpCommonEventArgs();

                // invoke event-handler(does nothing by default)
                AfterQuit(this, args);

                if (args.IsTerminateOperation) throw new Exception(StringTable.Message(12861));

                break;
            }
        }

        private void OnBeforSendingDataStreamInternal(int dataLengthInBytes)
        {
            var dbgInfo = string.Format(StringTable.Message(12818), dataLengthInBytes);

            while (true)
            {
                WriteInternalLog(dbgInfo);

                // update status
                Status.IsResetSentAfterDataSent = false;

                // if event is not registered, just get out
                if (BeforSendingDataStream == null) break;

                // get information for this event
                var args = new SmtpSendingDataStreamEventArgs();
                // The reported total is the stream length plus 5 bytes, which the sending progress
                // also counts on top of the stream data.
                args.LengthInBytes = dataLengthInBytes + 5;
                args.SentInBytes = 0;

                // invoke event-handler
                BeforSendingDataStream(this, args);

                if (args.IsTerminateOperation) throw new Exception(StringTable.Message(13239));

                break;
            }
        }

        private void OnDataStreamSendingInternal(int sentInBytes, int dataLengthInBytes)
        {
            while (true)
            {
                // if event is not registered, just get out
                if (OnSendingDataStream == null) break;

                // get information for this event
                var args = new SmtpSendingDataStreamEventArgs();
                // The total is never reported as less than the bytes already sent, so progress can
                // never go above 100 percent. For example, with length 100 and 110 bytes sent,
                // LengthInBytes is 110.
                args.LengthInBytes = dataLengthInBytes + 5 <= sentInBytes ? sentInBytes : dataLengthInBytes + 5;

                // update information
                args.SentInBytes = sentInBytes;

                // invoke event-handler
                OnSendingDataStream(this, args);
                if (args.IsTerminateOperation)
                    throw new Exception(StringTable.Message(13156));

                break;
            }
        }

        private void OnAfterDataStreamSentInternal(int sentInBytes)
        {
            // update status
            var dbgInfo = string.Format(StringTable.Message(13116), sentInBytes);
            WriteInternalLog(dbgInfo);

            Status.IsResetSentAfterDataSent = false;

            Status.TotalMessageSent++;
        }


        /// <summary>
        /// Returns true only when a handler is registered and asks to go on with the next
        /// recipient. With no handler registered it returns false, which makes every caller throw.
        /// </summary>
        private bool OnRecipientErrorInternal(MailAddress recipient, string serverResponse)
        {
            while (true)
            {
                // if event is not registered, just get out
                if (OnRecipientError == null) break;

                // get information for this event
                var dbgInfo = string.Format(StringTable.Message(3324), recipient.Address);
                WriteInternalLog(dbgInfo);

                var args = new RecipientErrorEventArgs(recipient, serverResponse);

                OnRecipientError(this, args);

                // A handler can cancel the whole operation, and that takes priority over asking to
                // continue.
                if (args.IsTerminateOperation)
                    throw new Exception(StringTable.Message(3250));

                return args.IsContinueSendNextRecipient;
            }

            return false;
        }

        /// <summary>
        /// Each recipient is recorded as its RCPT TO command is sent, so pipelined replies can
        /// later be matched to recipients by position.
        /// </summary>
        private void OnRecipientNextInternal(MailAddress recipient)
        {
            // rollback
            rolledbackRecipientList.Add(recipient);
        }
        private void OnRecipientSuccessInternal(MailAddress recipient)
        {
            // update status
            Status.TotalRecipientSentInLastMessage++;
            Status.TotalRecipientSent++;
        }

        /// <summary>
        /// Clearing the recorded recipients after RSET keeps the next message's expected reply
        /// count from including earlier recipients.
        /// </summary>
        private void OnAfterResetInternal()
        {
            // update status
            Status.TotalRecipientSentInLastMessage = 0;
            rolledbackRecipientList.Clear();
        }

        private void WriteCommandLog(string command, bool reserved)
        {
            WriteInternalLog(string.Format(StringTable.Message(3197),
                command.TrimEnd(StringTable.Message(3170).ToCharArray())));
        }

        private void WriteResponseLog(string response, bool reserved)
        {
            if (string.IsNullOrEmpty(response)) return;

            WriteInternalLog(string.Format(StringTable.Message(3175),
                response.TrimEnd(StringTable.Message(3141).ToCharArray())));
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Associate an User Defined Data
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        ///     Gets the last command sent to server
        /// </summary>
        public string LastCommand => lastCommand;

        /// <summary>
        ///     Gets the response from SMTP server while end of data command is sent
        /// </summary>
        public string DataSentResponse => dataSentRsp;

        /// <summary>
        ///     Gets or sets the SMTP command encoding
        /// </summary>
        public Encoding CommandEncoding
        {
            get => cmdEncoding;
            set => cmdEncoding = value;
        }

        /// <summary>
        ///     Gets or sets the SMTP Response decoding
        /// </summary>
        public Encoding ResponseDecoding
        {
            get => rspDecoding;
            set => rspDecoding = value;
        }

        /// <summary>
        ///     Gets the status of this session
        /// </summary>
        public SmtpSessionStatus Status => status;

        /// <summary>
        ///     Gets or sets log message builder, <see cref="SimpleLogBuilder" />
        /// </summary>
        public SimpleLogBuilder LogBuilder
        {
            get => logMessageBuilder;
            set => logMessageBuilder = value;
        }

        /// <summary>
        ///     Gets the SMTP capability list, capabilities will be decided after EHLO
        /// </summary>
        public SmtpCapabilityCollection Capabilities => capabilities;

        /// <summary>
        ///     Gets the authentication method selector
        /// </summary>
        public SmtpAuthProviderSelector AuthProviderSelector => authProviderSelector;

        /// <summary>
        ///     Gets whether this session is encrypted with Tls or Ssl
        /// </summary>
        public bool IsTlsOrSslEnabled => isSslOrTlsEnabled;

        /// <summary>
        ///     Gets whether authenticated by using AUTH
        /// </summary>
        public bool IsUserAuthenticated => isUserAuthenticated;
        #endregion

        #region From_Instance_Methods

        private void SetServer(SmtpServer smtpServer)
        {
            server = smtpServer;

            if (server == null) return;

            pipeliningEnabled = smtpServer.PipelingMode;
            Status.CurrentServer = smtpServer.Host;
            Status.CurrentPort = smtpServer.Port;

            connection = new SmtpTransport(smtpServer);
            connection.Connected += OnAfterTcpConnected;
            connection.Waiting += OnIdleInternal;
            connection.SslPolicyValidating += OnValidateSslPolicyInternal;
        }

        private void WriteInternalLog(string message)
        {
            LogBuilder?.Write(message);
        }

        /// <summary>
        ///     Connect SMTP server
        /// </summary>
        public void Connect(SmtpServer server)
        {
            SetServer(server);
            Connect();
        }

        /// <summary>
        ///     Re-connect SMTP server
        ///     <note>Throws exception while never attach related <see cref="SmtpServer" /></note>
        /// </summary>
        public void Connect()
        {
            // Order matters: TCP connect first, then implicit SSL if needed, then the greeting,
            // then EHLO, then STARTTLS, because each step needs the one before it.
            OnNotIdle();

            // connect to SMTP server
            connection.Connect();

            // enable SSL on connection when required
            DoConnect();

            // read the greeting banner
            ReadResponse();

            // EHLO must come before DoTryTls, because the STARTTLS capability is only known once
            // the EHLO reply has been parsed.
            DoExtensionSayHello(false);

            DoTryTls();

            OnAfterConnected();
        }

        /// <summary>
        ///     Authenticate on SMTP server
        /// </summary>
        public void Authenticate()
        {
            // With no user name or no password or token, authentication is skipped silently and
            // not treated as an error.
            if (!IsUserAuthenticationNeeded()) return;

            OnAfterUserAuthenticated();

            SmtpAuthProvider authProvider = SelectAuthProvider();

            // The provider drives the exchange. Each round sends its next command and passes the
            // reply back, until the provider reports that it is done. Commands are marked secret
            // so credentials stay out of the log.
            while (true)
            {
                WriteCommand(authProvider.OutputCommand(), true);

                var rsp = ReadResponse();

                if (authProvider.InputResponse(rsp)) break;
            }

            OnAfterUserAuthenticatedInternal();
        }
        #endregion

        #region Private_Instance_Methods

        /// <summary>
        ///     Select an authenticate provider supported by both sides
        /// </summary>
        private SmtpAuthProvider SelectAuthProvider()
        {
            SmtpAuthProvider authProvider = authProviderSelector.Select(server);

            // No mechanism is shared by both sides, so authentication cannot go on.
            if (authProvider == null)
                throw new NotSupportedException(StringTable.Message(3107));

            authProvider.Initialize(server.User, server.PasswordOrToken);

            return authProvider;
        }

        private bool IsUserAuthenticationNeeded()
        {
            return !(string.IsNullOrEmpty(server.User) || string.IsNullOrEmpty(server.PasswordOrToken));
        }
        private bool IsPipeliningMode()
        {
            return pipeliningEnabled &&
                   Capabilities.Find(p => p.CapabilityId == SmtpCapabilityId.PipeLining) != null;
        }

        /// <summary>
        /// Used in pipelining mode after MAIL FROM, RCPT TO and DATA have all been written, to read
        /// every reply in one pass.
        /// </summary>
        private void ReadMultipleResponseMessage()
        {
            var smtpRsp = new SmtpResponse(ResponseDecoding, isExtendedResponse);

            while (!IsResponseComplete(smtpRsp))
            {
                byte[] buffer = new byte[512];
                int toRead = connection.ReadData(buffer, 0, buffer.Length);

                // A read of zero or fewer bytes means the peer closed the connection before the
                // reply was complete, so the read loop is stopped with a socket error.
                if (toRead <= 0) throw new SocketException(10101);

                // add to received buffer
                smtpRsp.AppendMultipleResponses(buffer, 0, toRead);
            }
        }

        /// <summary>
        /// Decides whether a pipelined batch of replies is complete and checks it. It throws on a
        /// rejected MAIL FROM or DATA, and on a rejected recipient unless a handler chooses to
        /// continue.
        /// </summary>
        private bool IsResponseComplete(SmtpResponse smtpRsp)
        {
            while (true)
            {
                // get all multiple responses until error or could be analyzed
                if (smtpRsp.ResponseList.Length == 0) return false;

                // MAIL FROM replied with error
                if (smtpRsp.ResponseList[0].IsNegativeResponse)
                    throw new SmtpServerException(
                        smtpRsp.ResponseList[0].ResponseCode,
                        smtpRsp.ResponseList[0].EnhancedStatusCode,
                        smtpRsp.ResponseList[0].ResponseMessage);

                // one response for MAIL FROM, one for each recipient and one for DATA
                var expectedRespCount = 1 + rolledbackRecipientList.Count + 1;
                // Returning false keeps the caller reading more bytes until every pipelined reply
                // has arrived.
                if (smtpRsp.ResponseList.Length < expectedRespCount) return false;

                // analyze each single response for each recipient if MAIL FROM analyzing passed
                for (var i = 0; i < rolledbackRecipientList.Count; i++)
                {
                    // the first response line belongs to MAIL FROM
                    var rspLine = smtpRsp.ResponseList[i + 1];
                    var recipient = rolledbackRecipientList[i];

                    // A rejected recipient stops the send unless an OnRecipientError handler asks
                    // to go on with the next recipient.
                    if (rspLine.IsNegativeResponse)
                    {
                        // recipient error occurs and the event callback tell us to continue
                        if (OnRecipientErrorInternal(recipient, rspLine.ResponseMessage))
                        {
                        }
                        else
                        {
                            throw new SmtpServerException(rspLine.EnhancedStatusCode,
                                rspLine.EnhancedStatusCode, rspLine.ResponseMessage);
                        }
                    }
                    else
                    {
                        // update status information
                        OnRecipientSuccessInternal(recipient);
                    }
                }

                // analyze data ended 
                if (smtpRsp.ResponseList[smtpRsp.ResponseList.Length - 1].IsNegativeResponse)
                {
                    var errorRsp = smtpRsp.ResponseList[smtpRsp.ResponseList.Length - 1];
                    throw new SmtpServerException(errorRsp.ResponseCode, errorRsp.EnhancedStatusCode,
                        errorRsp.ResponseMessage);
                }

                return true;
            }
        }

        /// <summary>
        ///     Send mail data stream
        /// </summary>
        public void Send(SmtpDeliveryItem deliveryItem)
        {
            // The server is asked for each reply one at a time only when pipelining is off or the
            // server did not list it in its EHLO capabilities.
            bool isNeedRead = !IsPipeliningMode();

            // MAIL FROM
            MailCommand(deliveryItem.Sender, isNeedRead);

            // RCPT TO
            RecipientCommand(deliveryItem.Recipients, isNeedRead);

            // DATA
            DataCommand(isNeedRead);

            // in pipelining mode, all responses are read at once
            if (!isNeedRead)
                ReadMultipleResponseMessage();

            SendDataStream(deliveryItem.MailStream);
        }

        /// <summary>
        ///     Send mail
        /// </summary>
        public void Send(MailMessage mail)
        {
            Send(new SmtpDeliveryItem(mail));
        }

        /// <summary>
        ///     Send RESET to server
        /// </summary>
        public void Reset()
        {
            lastCommand = StringTable.Message(3643);

            WriteCommand(lastCommand);

            ReadResponse();

            OnAfterResetInternal();
        }

        /// <summary>
        ///     No operation command
        /// </summary>
        public void Noop()
        {
            lastCommand = StringTable.Message(2799);

            WriteCommand(lastCommand);

            ReadResponse();

            // don't need to update status
        }

        /// <summary>
        ///     Quit the SMTP session, you'd better not call further operations on this session, just close it
        /// </summary>
        public void Quit()
        {
            lastCommand = StringTable.Message(2746);

            WriteCommand(lastCommand);

            OnAfterQuitInternal();

            ReadResponse();

            Close();
        }

        /// <summary>
        ///     Close the SMTP connection immediately, you maybe pay attention to central socket connection resources
        /// </summary>
        public void Close()
        {
            // close socket connection, but the object still exists as well as its properties
            connection.Close();
            Status.IsConnected = false;
        }

        /// <summary>
        /// Works out the effective connection type and returns true when SSL must start as soon as
        /// the TCP connection is up. SslTlsAuto resolves to TryTls on ports 25 and 587 and to
        /// implicit Ssl on any other port.
        /// </summary>
        private bool IsTlsOrSslAutomatica()
        {
            // This writes the connType field, which IsNeedEnableTls and DoTlsNegotiation read
            // later, so this method must run before them.
            connType = server.ConnectionType;

            if (connType == SmtpConnectionType.SslTlsAuto)
            {
                connType = server.Port == 25 || server.Port == 587
                    ? SmtpConnectionType.TryTls
                    : SmtpConnectionType.Ssl;
            }

            return connType == SmtpConnectionType.Ssl;
        }

        private void DoConnect()
        {
            var bIsSslAutomatica = IsTlsOrSslAutomatica();

            // SSL is only enabled on connection up when required
            if (!bIsSslAutomatica) return;

            OnBeforeEnableSsl();

            // enable SSL
            connection.AuthenticateSsl();

            OnAfterSslEnabled();
        }

        /// <summary>
        /// Returns true when STARTTLS should be sent. It throws when TLS is required but the server
        /// does not advertise STARTTLS, and returns false when TLS was only being tried.
        /// </summary>
        private bool IsNeedEnableTls()
        {
            var bTryTls = isSslOrTlsEnabled;

            // already encrypted, no way to enable TLS again
            if (bTryTls) return false;

            // plain connection is required
            if (connType == SmtpConnectionType.Plain) return false;

            var hasStartTls = Capabilities.Find(p => p.CapabilityId == SmtpCapabilityId.StartTls) != null;

            // don't need to enable tls when only trying it
            if (!hasStartTls && connType == SmtpConnectionType.TryTls) return false;

            if (!hasStartTls)
                throw new NotSupportedException(StringTable.Message(2729));

            return true;
        }

        private void DoTryTls()
        {
            // try to enable TLS if this server supports it
            if (IsNeedEnableTls())
                DoTlsNegotiation();
        }

        private void DoTlsNegotiation()
        {
            // sending STARTTLS command
            lastCommand = string.Format(StringTable.Message(2667));

            WriteCommand(lastCommand);

            // The reply is checked here and not inside ReadResponse, so that a refusal can be
            // tolerated in TryTls mode.
            var oRsp = ReadResponse(false);
            if (!oRsp.IsNegativeResponse)
            {
                OnBeforeEnableSsl();

                // now, tunnel has already been opened
                connection.AuthenticateSsl();

                OnAfterSslEnabled();

                // EHLO is required after STARTTLS
                DoExtensionSayHello(true);

                return;
            }

            // doesn't require TLS, just go on
            if (connType == SmtpConnectionType.TryTls)
                return;

            throw new SmtpServerException(oRsp.ResponseCode, oRsp.EnhancedStatusCode, oRsp.ResponseFullMessage);
        }

        /// <summary>
        /// Sends EHLO and falls back to HELO only when isEhloRequired is false. It throws if the
        /// last greeting it is allowed to try is refused.
        /// </summary>
        private void DoExtensionSayHello(bool isEhloRequired = false)
        {
            string[] hellos = {
                StringTable.Message(2616),
                StringTable.Message(2588)
            };

            // sending EHLO command first, HELO when it is declined
            var hilo = 0;

            while (hilo < hellos.Length)
            {
                // send hello command
                lastCommand = string.Format(hellos[hilo], server.HeloDomain);
                WriteCommand(lastCommand);

                var smtpRsp = ReadResponse(false);

                // EHLO requires multi-line replies
                if (!smtpRsp.IsNegativeResponse)
                {
                    ReadExtensionSayHelloResultAndBuildSmtpCapabilityList(smtpRsp);
                    return;
                }

                // no fallback to HELO allowed
                if (isEhloRequired)
                    throw new SmtpServerException(smtpRsp.ResponseCode, smtpRsp.EnhancedStatusCode,
                        smtpRsp.ResponseFullMessage);

                // falls to next
                if (hilo == hellos.Length - 1) throw new SmtpServerException(smtpRsp.ResponseCode, smtpRsp.EnhancedStatusCode,
                        smtpRsp.ResponseFullMessage);
                hilo++;
            }
        }
        
        private void ReadExtensionSayHelloResultAndBuildSmtpCapabilityList(SmtpResponse rsp)
        {
            var info = StringTable.Message(2573);
            WriteInternalLog(info);

            // The capability list is loaded again from each successful greeting reply, so the list
            // from after STARTTLS is the one used.
            capabilities.Load(rsp.ResponseList);

            // analyze SASL authentication providers
            UpdateSaslInfo();

            // test if supports enhanced status codes
            isExtendedResponse = capabilities.Find(p => p.CapabilityId == SmtpCapabilityId.EnhancedStatusCodes) != null;
        }

        private void UpdateSaslInfo()
        {
            var oAuthProviderSelector = capabilities.Find(p => p.CapabilityId == SmtpCapabilityId.Auth);

            if (oAuthProviderSelector != null)
                authProviderSelector.ParseServerAuthProvider(oAuthProviderSelector.CapabilityParameter);
        }

        private void MailCommand(MailAddress sender, bool isNeedRead = true)
        {
            // The per-message recipient counter and the recorded recipients start again for each
            // new MAIL FROM, so pipelined replies are matched to this message's recipients only.
            Status.TotalRecipientSentInLastMessage = 0;
            rolledbackRecipientList.Clear();

            lastCommand = string.Format(StringTable.Message(3002), sender.Address);

            WriteCommand(lastCommand);

            if (isNeedRead)
                ReadResponse();
        }

        private void RecipientCommand(MailAddressCollection recipient, bool isNeedRead = true)
        {
            // At least one recipient is required, so an empty collection is refused before any
            // RCPT TO is sent.
            if (recipient.Count == 0) throw new ArgumentNullException(StringTable.Message(2839));

            foreach (var item in recipient)
            {
                // The recipient is recorded before its command is written, keeping the list in the
                // same order as the pipelined replies.
                OnRecipientNextInternal(item);

                lastCommand = string.Format(StringTable.Message(1269), item.Address);
                WriteCommand(lastCommand);

                // In pipelining mode the replies are read later in one batch, so the loop moves
                // straight on to the next recipient.
                if (!isNeedRead) continue;

                var rsp = ReadResponse(false);

                if (!rsp.IsNegativeResponse)
                {
                    OnRecipientSuccessInternal(item);
                }
                else
                {
                    // recipient error occurs and the event callback tell us to continue
                    if (OnRecipientErrorInternal(item, rsp.ResponseFullMessage))
                    {
                    }
                    else
                    {
                        throw new SmtpServerException(rsp.ResponseCode,
                            rsp.EnhancedStatusCode, rsp.ResponseFullMessage);
                    }
                }
            }
        }

        private void DataCommand(bool isNeedRead = true)
        {
            Status.IsResetSentAfterDataSent = false;

            lastCommand = StringTable.Message(1240);
            WriteCommand(lastCommand);

            if (isNeedRead)
                ReadResponse();
        }

        private void SendDataStream(Stream data)
        {
            var dataStreamReader = new SmtpStreamReader(data);
            // The stream length is cast to int, so progress figures are only accurate for messages
            // under 2 GB.
            var dataLengthInBytes = (int)data.Length;

            int sentInBytesTotal = 0;

            OnBeforSendingDataStreamInternal(dataLengthInBytes);

            // now, send all mail data stream chunk by chunk
            while (true)
            {
                var read = dataStreamReader.Read();

                // A null chunk means the reader has run out of data.
                if (read == null) break;

                WriteData(read, 0, read.Length);

                sentInBytesTotal += read.Length;

                OnDataStreamSendingInternal(sentInBytesTotal, dataLengthInBytes);
            }

            // The final reply is read with negative replies thrown, so a rejected message raises
            // an exception and is not counted in TotalMessageSent.
            var smtpRsp = ReadResponse(true);

            dataSentRsp = smtpRsp.ResponseFullMessage;

            Status.TotalMessageSent++;
            Status.IsResetSentAfterDataSent = false;
        }

        /// <summary>
        /// Reads 512-byte chunks until the reply is complete. When
        /// isHandleNegativeResponseImmediately is false, a negative reply is returned to the caller
        /// instead of thrown.
        /// </summary>
        private SmtpResponse ReadResponse(bool isHandleNegativeResponseImmediately = true)
        {
            SmtpResponse rspResult = new SmtpResponse(ResponseDecoding, isExtendedResponse);

            while (!rspResult.IsResponseCompleted)
            {
                // always receive 512 bytes at a time
                byte[] receive = new byte[512];
                int read = connection.ReadData(receive, 0, receive.Length);

                // The peer closed the connection before the reply was complete. Whatever partial
                // reply arrived is logged first to help diagnosis.
                if (read <= 0)
                {
                    WriteResponseLog(Encoding.UTF8.GetString(rspResult.ReceivedRawContent), false);
                    throw new SocketException(10101);
                }

                // add to received buffer
                rspResult.AppendResponse(receive, 0, read);
            }

            // log this response
            WriteResponseLog(Encoding.UTF8.GetString(rspResult.ReceivedRawContent), false);

            if (!isHandleNegativeResponseImmediately || !rspResult.IsNegativeResponse) return rspResult;

            // return the exception that the caller is concerned
            throw new SmtpServerException(rspResult.ResponseCode, rspResult.EnhancedStatusCode, rspResult.ResponseFullMessage);
        }

        private void WriteCommand(string command, bool isSecret = false)
        {
            // log this command, credentials are never written to the log
            if (isSecret)
                WriteInternalLog("AUTH <hidden>");
            else
                WriteCommandLog(command, false);

            // A length of 0 makes WriteData send the whole byte array, so the full encoded command
            // goes out even though no length is passed here.
            WriteData(CommandEncoding.GetBytes(command), 0, 0);
        }

        private void WriteData(byte[] data, int offset = 0, int length = 0)
        {
            // Zero or a negative length means "everything from offset to the end". For example, a
            // 10-byte array at offset 0 with length 0 sends all 10 bytes.
            var lLen = length <= 0 ? data.Length - offset : length;

            // send these data
            connection.WriteData(data, offset, lLen);
        }
        #endregion

        #region From_Async_Methods
        /// <summary>
        ///     Connect SMTP server
        /// </summary>
        public IAsyncResult BeginConnect(SmtpServer server, AsyncCallback requestCallback, object state)
        {
            SetServer(server);
            return BeginConnect(requestCallback, state);
        }

        /// <summary>
        ///     Connect SMTP server
        /// </summary>
        public IAsyncResult BeginConnect(AsyncCallback requestCallback, object state)
        {
            // Any existing connection is closed before the asynchronous connect starts over.
            Close();

            CommandState nextSession = new ConnectState(this);

            return StartAsyncCoreProcessing(nextSession, requestCallback, state);
        }

        /// <summary>
        ///     Ends a pending asynchronous Connect request.
        /// </summary>
        public void EndConnect(IAsyncResult asyncResult)
        {
            EndAsyncCoreProcessing(asyncResult);
        }

        /// <summary>
        ///     Quit STMP server, it isn't a blocking method
        /// </summary>
        public IAsyncResult BeginQuit(AsyncCallback requestCallback, object state)
        {
            CommandState nextSession = new QuitState(this);

            return StartAsyncCoreProcessing(nextSession, requestCallback, state);
        }

        /// <summary>
        ///     QUIT SMTP session, it is blocking method
        /// </summary>
        public void EndQuit(IAsyncResult asyncResult)
        {
            EndAsyncCoreProcessing(asyncResult);
        }

        /// <summary>
        ///     Send RESET to server, it isn't a blocking method
        /// </summary>
        public IAsyncResult BeginReset(AsyncCallback requestCallback, object state)
        {
            CommandState nextSession = new ResetState(this);

            return StartAsyncCoreProcessing(nextSession, requestCallback, state);
        }

        /// <summary>
        ///     Send RESET to server, it is a blocking method
        /// </summary>
        public void EndReset(IAsyncResult asyncResult)
        {
            EndAsyncCoreProcessing(asyncResult);
        }

        /// <summary>
        ///     Send NOOP to server, it isn't a blocking method
        /// </summary>
        public IAsyncResult BeginNoop(AsyncCallback requestCallback, object state)
        {
            CommandState nextSession = new NoopState(this);

            return StartAsyncCoreProcessing(nextSession, requestCallback, state);
        }

        /// <summary>
        ///     Send NOOP to server, it is a blocking method
        /// </summary>
        public void EndNoop(IAsyncResult asyncResult)
        {
            EndAsyncCoreProcessing(asyncResult);
        }

        /// <summary>
        ///     Authenticate on SMTP server, it isn't a blocking method
        /// </summary>
        public IAsyncResult BeginAuthenticate(AsyncCallback requestCallback, object state)
        {
            // non-blocking mode
            var asyncResult = new SimpleAsyncResult(requestCallback, state);

            // This matches IsUserAuthenticationNeeded. With no credentials the result completes at
            // once with no error.
            if (string.IsNullOrEmpty(server.User) || string.IsNullOrEmpty(server.PasswordOrToken))
            {
                // nothing to authenticate
                asyncResult.Complete();

                return asyncResult;
            }

            OnAfterUserAuthenticated();

            var authProvider = authProviderSelector.Select(server);

            if (authProvider == null)
            {
                // The error is stored on the result and is raised later by EndAuthenticate, not
                // thrown here.
                asyncResult.Exception = new NotSupportedException(StringTable.Message(1197));
                asyncResult.Complete();

                return asyncResult;
            }

            authProvider.Initialize(server.User, server.PasswordOrToken);

            CommandState nextSession = new AuthState(this, authProvider);

            return StartAsyncCoreProcessing(nextSession, requestCallback, state);
        }


        /// <summary>
        ///     Authenticate on SMTP server, it is a blocking method
        /// </summary>
        public void EndAuthenticate(IAsyncResult asyncResult)
        {
            EndAsyncCoreProcessing(asyncResult);
        }

        /// <summary>
        ///     Send MAIL to SMTP server, it isn't a blocking method, it returns IAsyncResult
        /// </summary>
        public IAsyncResult BeginSend(MailMessage mail, AsyncCallback requestCallback, object state)
        {
            return BeginSend(new SmtpDeliveryItem(mail), requestCallback, state);
        }

        /// <summary>
        ///     Send MAIL to SMTP server, it isn't a blocking method, it returns IAsyncResult
        /// </summary>
        public IAsyncResult BeginSend(SmtpDeliveryItem deliveryItem, AsyncCallback requestCallback, object state)
        {
            CommandState nextSession = new MailFromState(this, deliveryItem);

            return StartAsyncCoreProcessing(nextSession, requestCallback, state);
        }

        /// <summary>
        ///     Send MAIL to SMTP server, it is a blocking method
        /// </summary>
        public void EndSend(IAsyncResult asyncResult)
        {
            EndAsyncCoreProcessing(asyncResult);
        }


        /// <summary>
        /// Wires the first state to the result the caller waits on. The completion callback is
        /// passed along the state chain and finishes the result with the first error or with
        /// success.
        /// </summary>
        private IAsyncResult StartAsyncCoreProcessing(CommandState analyser, AsyncCallback cb, object state)
        {
            // non-blocking mode
            var asyncResult = new SimpleAsyncResult(cb, state);

            analyser.Result = asyncResult;

            // complete the request with the error, if any
            analyser.Completion = (result, error) =>
            {
                result.Exception = error;
                result.Complete();
            };

            analyser.Start();

            return asyncResult;
        }

        /// <summary>
        /// Blocks until the operation finishes, then throws any error raised along the state chain
        /// on the caller's thread.
        /// </summary>
        private void EndAsyncCoreProcessing(IAsyncResult asyncResult)
        {
            // The cast assumes the result came from one of this session's Begin methods.
            var result = asyncResult as SimpleAsyncResult;

            // we're not in completed state
            if (!result.IsCompleted)
                result.AsyncWaitHandle.WaitOne();

            if (result.Exception != null)
                throw result.Exception;
        }
        #endregion
        
        #region Private_Asynchronous_Methods
        /// <summary>
        /// Base of the asynchronous state machine. Each state starts an I/O step, handles its
        /// completion in ProcessReceived, and returns the next state or FinalState (null) to
        /// finish.
        /// </summary>
        private abstract class CommandState
        {
            protected SmtpSession session;
            protected static readonly CommandState FinalState = null;

            protected SmtpResponse response;

            /// <summary>
            ///     last read asynchronous SMTP response raw content
            /// </summary>
            protected byte[] buffer = new byte[512];
            protected int bytesRead;

            public delegate void CompletionCallback(SimpleAsyncResult result, Exception error);

            /// <summary>
            ///     The IAsyncResult the caller waits for to complete
            /// </summary>
            public SimpleAsyncResult Result { get; set; }

            /// <summary>
            ///     Gets or Sets the last error occurred
            /// </summary>
            public Exception Error { get; set; }

            /// <summary>
            ///     Gets or Sets the callback when all stages completed
            /// </summary>
            public CompletionCallback Completion { get; set; }

            protected CommandState(SmtpSession s)
            {
                session = s;

                response = new SmtpResponse(s.ResponseDecoding, s.isExtendedResponse);
            }

            public abstract void Start();

            public abstract void ProcessReceived();

            public abstract CommandState GetNextState();

            /// <summary>
            ///     Move on to the next stage, or finish the operation
            /// </summary>
            protected void MoveToNextState()
            {
                var nextSession = GetNextState();

                // Each next state gets the same result and completion callback, so only the last
                // state, or a failure, completes the caller's operation.
                if (nextSession != FinalState)
                {
                    nextSession.Result = Result;

                    nextSession.Completion = Completion;

                    nextSession.Start();

                    return;
                }

                Completion?.Invoke(Result, Error);
            }

            /// <summary>
            /// The callback for the TCP connect goes through ProcessReceived like any other I/O
            /// step.
            /// </summary>
            protected void BeginReceive()
            {
                session.connection.BeginConnect(OnReceiveCompleted, this);
            }

            /// <summary>
            /// An exception in any callback ends the whole chain, and is delivered through
            /// Completion instead of reaching the thread pool.
            /// </summary>
            protected void OnReceiveCompleted(IAsyncResult ar)
            {
                try
                {
                    session.connection.EndConnect(ar);

                    ProcessReceived();
                }
                catch (Exception ex)
                {
                    Error = ex;

                    Completion?.Invoke(Result, Error);
                }
            }

            protected void BeginSslAuthentication()
            {
                session.OnBeforeEnableSsl();

                session.connection.BeginAuthenticate(OnSslAuthenticated, this);
            }

            protected void OnSslAuthenticated(IAsyncResult ar)
            {
                try
                {
                    session.connection.EndAuthenticate(ar);

                    session.OnAfterSslEnabled();

                    ProcessReceived();
                }
                catch (Exception ex)
                {
                    Error = ex;

                    Completion?.Invoke(Result, Error);
                }
            }

            protected void SendText(string cmd, bool isSecret = false)
            {
                // credentials are never written to the log
                if (isSecret)
                    session.WriteInternalLog("AUTH <hidden>");
                else
                    session.WriteCommandLog(cmd, false);

                // Commands are always encoded as UTF-8 here, whatever CommandEncoding is set to.
                var message = Encoding.UTF8.GetBytes(cmd);

                BeginWrite(message, 0, message.Length);
            }

            protected void BeginWrite(byte[] message, int offset, int length)
            {
                session.connection.BeginWrite(message, offset, length, OnWriteCompleted, this);
            }

            protected void OnWriteCompleted(IAsyncResult ar)
            {
                try
                {
                    session.connection.EndWrite(ar);

                    ProcessReceived();
                }
                catch (Exception ex)
                {
                    Error = ex;

                    Completion?.Invoke(Result, Error);
                }
            }

            protected void BeginReadResponse()
            {
                // try to read data sent from server
                session.connection.BeginRead(buffer, 0, buffer.Length, OnReadResponseCompleted, this);
            }

            protected void OnReadResponseCompleted(IAsyncResult ar)
            {
                try
                {
                    bytesRead = session.connection.EndRead(ar);

                    // The peer closed the connection during an asynchronous read.
                    if (bytesRead <= 0)
                    {
                        session.WriteResponseLog(Encoding.UTF8.GetString(buffer, 0, bytesRead), false);

                        throw new SocketException(10101);
                    }

                    session.WriteResponseLog(Encoding.UTF8.GetString(buffer, 0, bytesRead), false);

                    ProcessReceived();
                }
                catch (Exception ex)
                {
                    Error = ex;

                    Completion?.Invoke(Result, Error);
                }
            }
        }

        private class ConnectState : CommandState
        {
            public ConnectState(SmtpSession s) : base(s)
            {
            }

            public override void Start()
            {
                session.OnNotIdle();

                // make a real TCP connection
                BeginReceive();
            }

            public override void ProcessReceived()
            {
                MoveToNextState();
            }

            public override CommandState GetNextState()
            {
                // Deciding here between implicit SSL and a plain greeting also sets connType,
                // which the later STARTTLS decision depends on.
                if (session.IsTlsOrSslAutomatica())
                    return new SslHandshakeState(session);

                return new GreetingState(session);
            }
        }

        private class SslHandshakeState : CommandState
        {
            public SslHandshakeState(SmtpSession s) : base(s)
            {
            }

            public override void Start()
            {
                BeginSslAuthentication();
            }

            public override void ProcessReceived()
            {
                MoveToNextState();
            }

            public override CommandState GetNextState()
            {
                return new GreetingState(session);
            }
        }

        private class GreetingState : CommandState
        {
            public GreetingState(SmtpSession s) : base(s)
            {
            }

            public override void Start()
            {
                BeginReadResponse();
            }

            /// <summary>
            /// The greeting may arrive across several reads, so bytes keep being added until the
            /// reply is complete.
            /// </summary>
            public override void ProcessReceived()
            {
                response.AppendResponse(buffer, 0, bytesRead);

                if (!response.IsResponseCompleted)
                {
                    BeginReadResponse();
                    return;
                }

                // SMTP server says something wrong
                if (response.IsNegativeResponse)
                    throw new SmtpServerException(response.ResponseCode, response.EnhancedStatusCode,
                        response.ResponseMessage);

                MoveToNextState();
            }

            public override CommandState GetNextState()
            {
                return new EhloState(session);
            }
        }

        private abstract class CommandLineState : CommandState
        {
            protected bool commandSent;
            protected string commandText = string.Empty;
            protected bool checkResponse = true;

            protected CommandLineState(SmtpSession s) : base(s)
            {
            }

            /// <summary>
            /// Every command state must supply text ending in CRLF. Other text is refused before
            /// anything is sent.
            /// </summary>
            public override void Start()
            {
                // command line must end with CRLF
                if (commandText.Length < 2
                    || commandText[commandText.Length - 2] != '\r'
                    || commandText[commandText.Length - 1] != '\n')
                    throw new ArgumentException(StringTable.Message(13715));

                session.lastCommand = commandText;

                SendText(session.lastCommand);
            }

            /// <summary>
            /// ProcessReceived runs twice for one command: once when the write completes, which
            /// starts the read, and then for each chunk of the reply.
            /// </summary>
            public override void ProcessReceived()
            {
                if (!commandSent)
                {
                    // command written, now wait for the response
                    commandSent = true;
                    BeginReadResponse();
                    return;
                }

                response.AppendResponse(buffer, 0, bytesRead);

                if (!response.IsResponseCompleted)
                {
                    BeginReadResponse();
                    return;
                }

                if (checkResponse && response.IsNegativeResponse)
                    throw new SmtpServerException(response.ResponseCode, response.EnhancedStatusCode,
                        response.ResponseMessage);

                MoveToNextState();
            }
        }

        private class EhloState : CommandLineState
        {
            public EhloState(SmtpSession s) : base(s)
            {
                commandText = string.Format(StringTable.Message(14297), session.server.HeloDomain);
                // A refused EHLO is not thrown, so GetNextState can fall back to HELO.
                checkResponse = false;
            }

            public override CommandState GetNextState()
            {
                // use HELO if server declines EHLO
                if (response.IsNegativeResponse)
                    return new HeloState(session);

                session.ReadExtensionSayHelloResultAndBuildSmtpCapabilityList(response);

                if (session.IsNeedEnableTls())
                    return new StartTlsCommandState(session);

                session.OnAfterConnected();

                return FinalState;
            }
        }

        private class HeloState : CommandLineState
        {
            public HeloState(SmtpSession s) : base(s)
            {
                commandText = string.Format(StringTable.Message(14226), session.server.HeloDomain);
                checkResponse = true;
            }

            public override CommandState GetNextState()
            {
                session.ReadExtensionSayHelloResultAndBuildSmtpCapabilityList(response);

                if (session.IsNeedEnableTls())
                    return new StartTlsCommandState(session);

                session.OnAfterConnected();

                return FinalState;
            }
        }

        private class StartTlsCommandState : CommandLineState
        {
            public StartTlsCommandState(SmtpSession s) : base(s)
            {
                commandText = StringTable.Message(13302);
            }

            public override CommandState GetNextState()
            {
                return new TlsHandshakeState(session);
            }
        }

        private class TlsHandshakeState : CommandState
        {
            public TlsHandshakeState(SmtpSession s) : base(s)
            {
            }

            public override void Start()
            {
                BeginSslAuthentication();
            }

            public override void ProcessReceived()
            {
                MoveToNextState();
            }

            public override CommandState GetNextState()
            {
                return new EhloAfterTlsState(session);
            }
        }

        private class EhloAfterTlsState : CommandLineState
        {
            public EhloAfterTlsState(SmtpSession s) : base(s)
            {
                commandText = string.Format(StringTable.Message(13293), session.server.HeloDomain);
            }

            public override CommandState GetNextState()
            {
                // rebuild SMTP capability list
                session.ReadExtensionSayHelloResultAndBuildSmtpCapabilityList(response);

                session.OnAfterConnected();

                return FinalState;
            }
        }

        private class AuthState : CommandState
        {
            private readonly SmtpAuthProvider _authProvider;

            private bool _bContinued;

            public AuthState(SmtpSession s, SmtpAuthProvider authProvider) :
                base(s)
            {
                _authProvider = authProvider;

                response = new SmtpResponse(s.ResponseDecoding, s.isExtendedResponse);
            }
            /// <summary>
            /// Each round resets _bContinued so the next write completion starts a fresh read. The
            /// response is replaced before each round, so replies do not pile up.
            /// </summary>
            public override void Start()
            {
                _bContinued = false;

                session.lastCommand = _authProvider.OutputCommand();

                SendText(session.lastCommand, true);
            }

            public override void ProcessReceived()
            {
                if (!_bContinued)
                {
                    _bContinued = true;
                    BeginReadResponse();
                    return;
                }

                response.AppendResponse(buffer, 0, bytesRead);

                if (!response.IsResponseCompleted)
                {
                    BeginReadResponse();
                    return;
                }

                if (!_authProvider.InputResponse(response))
                {
                    response = new SmtpResponse(session.ResponseDecoding, session.isExtendedResponse);

                    Start();
                    return;
                }

                session.OnAfterUserAuthenticatedInternal();

                MoveToNextState();
            }

            public override CommandState GetNextState()
            {
                return FinalState;
            }
        }

        private class MailFromState : CommandState
        {
            private readonly SmtpDeliveryItem deliveryItem;

            private bool _bContinued;

            public MailFromState(SmtpSession s, SmtpDeliveryItem mail) : base(s)
            {
                deliveryItem = mail;

                response = new SmtpResponse(
                    s.ResponseDecoding, s.isExtendedResponse);
            }

            public override void Start()
            {
                _bContinued = false;
                session.lastCommand = string.Format(StringTable.Message(13272), deliveryItem.Sender.Address);

                SendText(session.lastCommand);
            }

            public override void ProcessReceived()
            {
                // in pipelining mode, responses are read after DATA
                if (session.IsPipeliningMode())
                {
                    MoveToNextState();
                    return;
                }

                if (!_bContinued)
                {
                    _bContinued = true;

                    BeginReadResponse();
                    return;
                }

                response.AppendResponse(buffer, 0, bytesRead);

                if (!response.IsResponseCompleted)
                {
                    BeginReadResponse();
                    return;
                }

                if (response.IsNegativeResponse)
                    throw new SmtpServerException(response.ResponseCode, response.EnhancedStatusCode,
                        response.ResponseMessage);

                MoveToNextState();
            }

            public override CommandState GetNextState()
            {
                return new RecipientState(session, deliveryItem);
            }
        }

        private class RecipientState : CommandState
        {
            private readonly MailAddressCollection recipients;
            private readonly SmtpDeliveryItem deliveryItem;

            private bool _bContinued;

            // the index of MailAddress in recipients collection
            private int iRecipientIndex;

            public RecipientState(SmtpSession s, SmtpDeliveryItem deliverItem) : base(s)
            {
                response = new SmtpResponse(
                    s.ResponseDecoding, s.isExtendedResponse);

                deliveryItem = deliverItem;

                // a copy for this mail's recipients
                recipients = new MailAddressCollection();
                recipients.AddRange(deliveryItem.Recipients);
                
                // At least one recipient is required, because Start reads recipients[0] without
                // checking.
                if (recipients.Count == 0) throw new ArgumentException(StringTable.Message(13263));
            }

            public override void Start()
            {
                _bContinued = false;

                // track each recipient
                session.lastCommand = string.Format(StringTable.Message(13204), recipients[iRecipientIndex]);

                // all recipients are rolled back in a internal collection
                session.OnRecipientNextInternal(recipients[iRecipientIndex]);

                // increase the recipient index to the next
                iRecipientIndex++;

                // send this command
                SendText(session.lastCommand);
            }

            public override void ProcessReceived()
            {
                // in pipelining mode, send all recipients without waiting for responses
                if (session.IsPipeliningMode())
                {
                    // In pipelining mode the state moves to DATA once every RCPT TO has been
                    // written.
                    if (iRecipientIndex >= recipients.Count)
                    {
                        MoveToNextState();
                        return;
                    }

                    response = new SmtpResponse(session.ResponseDecoding, session.isExtendedResponse);

                    Start();
                    return;
                }

                if (!_bContinued)
                {
                    _bContinued = true;
                    BeginReadResponse();
                    return;
                }

                // analyze response for this recipient
                response.AppendResponse(buffer, 0, bytesRead);

                if (!response.IsResponseCompleted)
                {
                    // not finished, waiting the rest
                    BeginReadResponse();
                    return;
                }

                if (response.IsNegativeResponse)
                {
                    // recipient error occurs and the event callback tell us to continue
                    if (!session.OnRecipientErrorInternal(recipients[iRecipientIndex - 1],
                        response.ResponseFullMessage))
                    {
                        throw new SmtpServerException(response.ResponseCode, response.EnhancedStatusCode,
                            response.ResponseMessage);
                    }
                }
                else
                {
                    // update status information
                    session.OnRecipientSuccessInternal(recipients[iRecipientIndex - 1]);
                }

                if (iRecipientIndex < recipients.Count)
                {
                    response = new SmtpResponse(session.ResponseDecoding, session.isExtendedResponse);

                    Start();
                    return;
                }

                // all recipients responses are arrived, get out now
                MoveToNextState();
            }

            public override CommandState GetNextState()
            {
                return new DataCommandState(session, deliveryItem);
            }
        }

        private class DataCommandState : CommandLineState
        {
            private readonly SmtpDeliveryItem deliveryItem;

            public DataCommandState(SmtpSession s, SmtpDeliveryItem deliverItem) : base(s)
            {
                deliveryItem = deliverItem;
                commandText = StringTable.Message(13189);
            }

            public override void ProcessReceived()
            {
                if (!commandSent)
                {
                    commandSent = true;
                    BeginReadResponse();
                    return;
                }

                // In pipelining mode the DATA read collects every reply still waiting from MAIL
                // FROM, each RCPT TO and DATA, and checks them together.
                if (session.IsPipeliningMode())
                {
                    // read until all pipelined responses are completed
                    response.AppendMultipleResponses(buffer, 0, bytesRead);

                    if (!session.IsResponseComplete(response))
                    {
                        BeginReadResponse();
                        return;
                    }

                    MoveToNextState();
                    return;
                }

                response.AppendResponse(buffer, 0, bytesRead);

                if (!response.IsResponseCompleted)
                {
                    BeginReadResponse();
                    return;
                }

                if (response.IsNegativeResponse)
                    throw new SmtpServerException(response.ResponseCode, response.EnhancedStatusCode,
                        response.ResponseMessage);

                MoveToNextState();
            }

            public override CommandState GetNextState()
            {
                return new DataBodyState(session, deliveryItem.MailStream);
            }
        }

        private class DataBodyState : CommandState
        {
            private readonly SmtpStreamReader StreamReader;
            private readonly Stream m_DataStream;
            private readonly int iTotalLength;
            private int iTotalSent;

            // whether all data have been sent
            private bool bAllSent;

            public DataBodyState(SmtpSession s, Stream dataStream) :
                base(s)
            {
                response = new SmtpResponse(
                    s.ResponseDecoding, s.isExtendedResponse);

                m_DataStream = dataStream;

                iTotalLength = (int)m_DataStream.Length;

                StreamReader = new SmtpStreamReader(m_DataStream);

                session.OnBeforSendingDataStreamInternal(iTotalLength);
            }

            public override void Start()
            {
                // The first chunk is read without a null check, unlike the blocking
                // SendDataStream.
                var chunk = StreamReader.Read();

                iTotalSent += chunk.Length;

                BeginWrite(chunk, 0, chunk.Length);
            }

            public override void ProcessReceived()
            {
                // Progress is reported after each chunk has been written, and not while waiting
                // for the final reply.
                if (!bAllSent)
                    session.OnDataStreamSendingInternal(iTotalSent, iTotalLength);

                if (!StreamReader.IsEndOfStream)
                {
                    // send the next chunk
                    Start();
                    return;
                }

                bAllSent = true;
                m_DataStream.Close();

                // On the first pass after the last write, bytesRead still holds the count from an
                // earlier read, so bytes from that earlier buffer are added here before the real
                // final reply is read.
                response.AppendResponse(buffer, 0, bytesRead);

                if (!response.IsResponseCompleted)
                {
                    BeginReadResponse();
                    return;
                }

                if (response.IsNegativeResponse)
                    throw new SmtpServerException(response.ResponseCode, response.EnhancedStatusCode,
                        response.ResponseMessage);

                session.dataSentRsp = response.ResponseFullMessage;

                // This counts the message as sent, increasing TotalMessageSent.
                session.OnAfterDataStreamSentInternal(iTotalLength);

                MoveToNextState();
            }

            public override CommandState GetNextState()
            {
                return FinalState;
            }
        }

        private class QuitState : CommandLineState
        {
            public QuitState(SmtpSession s) : base(s)
            {
                commandText = StringTable.Message(13125);
            }

            public override CommandState GetNextState()
            {
                session.OnAfterQuitInternal();

                session.Close();

                return FinalState;
            }
        }

        private class ResetState : CommandLineState
        {
            public ResetState(SmtpSession s) : base(s)
            {
                commandText = StringTable.Message(13094);
            }

            public override CommandState GetNextState()
            {
                session.OnAfterResetInternal();

                return FinalState;
            }
        }

        private class NoopState : CommandLineState
        {
            public NoopState(SmtpSession s) : base(s)
            {
                commandText = StringTable.Message(2190);
            }

            public override CommandState GetNextState()
            {
                return FinalState;
            }
        }
        #endregion
    }
}
