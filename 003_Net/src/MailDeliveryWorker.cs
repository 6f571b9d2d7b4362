/*
 * Pulls due mail items from a connector queue and delivers each over SMTP through a
 * callback-driven state machine. A long-running loop polls the queue, pausing briefly when nothing
 * is ready, and for each item either starts an asynchronous MX lookup or connects straight to the
 * relay server. Every asynchronous step reports back to ProcessSmtpStateMachineCallback, which
 * reads the DeliveryContext's State to choose the End call that finishes the step and the Begin
 * call that follows: Initial, Connecting, Authenticating, Sending, then Resetting for another item
 * on the same domain, or Quitting. A failure moves on to the next server in the list when allowed;
 * otherwise the item goes to the retry or failed queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRia.Net.Client.Smtp;
using JalvaRia.Net.Dns;
using JalvaRia.Net.Queue;
using JalvaRia.Net.Log;
using JalvaRia.Net.Mail;
using JalvaRia.Net.NF20Extension.Tasks;

class MailDeliveryWorker
{
    /// <summary>
    /// Native error code that ProcessConnectionEstablishment treats as a domain without records,
    /// switching to the domain itself as the server; other DNS errors are rethrown.
    /// </summary>
    private const int DnsInfoNoRecords = 9501;

    // Config
    private ConnectorQueueManager connectorQueue;
    public ConnectorQueueManager ConnectorQueue
    {
        get
        {
            return connectorQueue;
        }
    }

    // Resources
    private DnsQueryAsyncProvider dnsProvider = new DnsQueryAsyncProvider();
    // Behavior
    private bool useMxLookup = true;
    /// <summary>
    /// Used only when UseMxLookup is false, as the one and only server for every item.
    /// </summary>
    private SmtpServer relayServer = new SmtpServer();
    private bool reuseSessions = true;
    /// <summary>
    /// Given to each server built from MX records or from the no-records fallback; the relay server
    /// is used as configured.
    /// </summary>
    private int port = 25;
    private string localDomain = StringTable.Deserialize(8992);
    // Resource
    private readonly List<SmtpSession> sessions = new List<SmtpSession>();

    // ActionPolicy
    private DeliveryPolicy deliveryPolicy = new DeliveryPolicy();

    public MailDeliveryWorker(ConnectorQueueManager provider)
    {
        connectorQueue = provider;
    }

    public bool UseMxLookup
    {
        get
        {
            return useMxLookup;
        }
        set
        {
            useMxLookup = value;
        }
    }

    public SmtpServer RelayServer
    {
        get
        {
            return relayServer;
        }
        set
        {
            relayServer = value;
        }
    }

    public bool ReuseSessions
    {
        get
        {
            return reuseSessions;
        }
        set
        {
            reuseSessions = value;
        }
    }

    public int Port
    {
        get
        {
            return port;
        }
        set
        {
            port = value;
        }
    }

    public string LocalDomain
    {
        get
        {
            return localDomain;
        }
        set
        {
            localDomain = value;
        }
    }

    private List<SmtpSession> Sessions
    {
        get
        {
            return sessions;
        }
    }

    /// <summary>
    /// Queues RunProcessLoop as a long-running task; the loop never exits, so each call adds
    /// another loop polling the same queue.
    /// </summary>
    public void StartQueueProcessing()
    {
        AsyncAction.SharedStarter.Enqueue(new JalvaRia.Net.NF20Extension.Tasks.Action(RunProcessLoop), TaskCreationOptions.LongRunning);
    }

    private void ProcessLoop()
    {
        while (true)
        {
            NextMailItem();
        }
    }

    /// <summary>
    /// Filter for the main loop's Query: an item not yet due is rejected, and a due one is accepted
    /// unless the policy blocks its domain, which DeliveryPolicy never does.
    /// </summary>
    private bool HandleBeforeSelectMailItem(MailItem item, object state)
    {
        if (DateTime.Now < item.NextTimeToDeliver)
        {
            return false;
        }

        return !this.deliveryPolicy.IsDomainBlocked(this, item.TargetDomain);
    }

    /// <summary>
    /// Filter for items sent over an open session, with the session as state: false for an item not
    /// yet due, otherwise true unless the policy blocks the session.
    /// </summary>
    private bool ShouldWaitForSession(MailItem item, object state)
    {
        bool isDone = DateTime.Now < item.NextTimeToDeliver;
        if (isDone)
        {
            return false;
        }

        SmtpSession session = state as SmtpSession;
        return !this.deliveryPolicy.IsSessionBlocked(this, session);
    }

    private void NextMailItem()
    {
        var mailItem = this.ConnectorQueue.Query(HandleBeforeSelectMailItem, null);

        if (mailItem == null)
        {
            // Nothing is due, so a short pause keeps the endless loop from spinning on an empty or
            // waiting queue.
            System.Threading.Thread.Sleep(10);
            return;
        }

        // Both branches only start asynchronous work and return, so the loop picks the next item
        // while earlier deliveries are still running.
        if (this.UseMxLookup)
        {
            ProcessSmtpStateMachine(mailItem);
        }
        else
        {
            ProcessSmtpSkipDNSStateMachine(mailItem);
        }
    }

    private void OnLogWritten(object sender, LogBuilderEventArgs e)
    {
        Console.Write(e.Content);
    }

    private void ProcessSmtpStateMachine(MailItem mailItem)
    {
        // The context starts in Initial with an empty server list; the list is filled in when the
        // MX answer comes back, and the context rides along as the query's state so the callback
        // gets it back as AsyncState.
        SmtpSession session = new SmtpSession(null);
        SimpleLogBuilder logWriter = new SimpleLogBuilder();
        logWriter.OnNewLogWritten += new EventHandler<LogBuilderEventArgs>(OnLogWritten);
        session.LogBuilder = logWriter;

        var smData = new DeliveryContext()
        {
            ServerIndex = 0,
            Servers = new SmtpServer[] { },
            Session = session,
            NoRetry = false,
            ViaMxLookup = true,
            State = DeliveryState.Initial,
            MailItem = mailItem,
            LogBuilder = logWriter
        };

        logWriter.Write(string.Format(StringTable.Deserialize(8998), mailItem.DeliveryItem.Sender.ToEncodedString(JalvaRia.Net.Mail.HeaderEncodingType.EncodingAuto, StringTable.Deserialize(15602)), mailItem.DeliveryItem.Recipients.ToEncodedString(JalvaRia.Net.Mail.HeaderEncodingType.EncodingAuto, StringTable.Deserialize(15602))));
       
        logWriter.Write(StringTable.Deserialize(15604), mailItem.TargetDomain);

        // The answer arrives on the DNS worker thread; because State is Initial, the callback
        // routes it to ProcessConnectionEstablishment.
        this.dnsProvider.BeginQueryMX(mailItem.TargetDomain, DnsQueryOptions.DNS_QUERY_STANDARD, ProcessSmtpStateMachineCallback, smData);
    }

    // Skip DNS Query Mode.
    private void ProcessSmtpSkipDNSStateMachine(MailItem mailItem)
    {
        // With a single server a failure cannot move on: ServerIndex 0 is not below Servers.Length
        // - 1 = 0, so the item goes straight to retry handling.
        SmtpServer[] DNSResult = new SmtpServer[] { this.RelayServer };
        SmtpSession session = new SmtpSession(null);
        SimpleLogBuilder logWriter = new SimpleLogBuilder();
        logWriter.OnNewLogWritten += new EventHandler<LogBuilderEventArgs>(OnLogWritten);
        session.LogBuilder = logWriter;

        var smData = new DeliveryContext()
        {
            ServerIndex = 0,
            Servers = DNSResult,
            Session = session,
            NoRetry = false,
            ViaMxLookup = false,
            State = DeliveryState.Connecting,
            MailItem = mailItem,
            LogBuilder = logWriter
        };

        logWriter.Write(string.Format(StringTable.Deserialize(15573), mailItem.DeliveryItem.Sender.ToEncodedString(JalvaRia.Net.Mail.HeaderEncodingType.EncodingAuto, StringTable.Deserialize(15521)), mailItem.DeliveryItem.Recipients.ToEncodedString(JalvaRia.Net.Mail.HeaderEncodingType.EncodingAuto, StringTable.Deserialize(15521))));

        // Starts in Connecting, so the first callback runs EndConnect and never reaches the DNS
        // step.
        session.BeginConnect(DNSResult[0], ProcessSmtpStateMachineCallback, smData);
    }

    /// <summary>
    /// ask if the session is suitable for the new delivery.
    /// </summary>
    /// <param name="smtpSessionState"></param>
    private void AttachForAnotherDelivery(DeliveryContext smtpSessionState)
    {
        // Runs after a successful send, on the session's callback thread: a due item for the same
        // target domain is sent over the already authenticated session after a reset, otherwise
        // the session is quit.
        SmtpSession session = smtpSessionState.Session;

        // Check it we can re-use this SMTP session for another delivery.
        if (this.deliveryPolicy.IsSessionBlocked(this, session))
        {
            NextMailItemOrCloseSession(smtpSessionState);
            return;
        }

        // Adjacent queueing algo
        MailItem nextMailItem = this.ConnectorQueue.Query(smtpSessionState.MailItem.TargetDomain, ShouldWaitForSession, session);

        // The Query above is narrowed to the domain of the item just delivered, so the open
        // connection only serves items bound for that domain.
        if (nextMailItem == null)
        {
            // if it does not have a message to send, then we'll just quit the session.
            NextMailItemOrCloseSession(smtpSessionState);
            return;
        }

        // then, resend this session to the next queue;
        smtpSessionState.LogBuilder.Write(string.Format(StringTable.Deserialize(15515), nextMailItem.DeliveryItem.Sender.ToEncodedString(JalvaRia.Net.Mail.HeaderEncodingType.EncodingAuto, StringTable.Deserialize(15479)), nextMailItem.DeliveryItem.Recipients.ToEncodedString(JalvaRia.Net.Mail.HeaderEncodingType.EncodingAuto, StringTable.Deserialize(15479))));
        smtpSessionState.MailItem = nextMailItem;
        // State must become Resetting before BeginReset, since the callback picks its next step
        // from State: it ends the reset and then sends the new item.
        smtpSessionState.State = DeliveryState.Resetting;

        smtpSessionState.LogBuilder.Write(string.Format(StringTable.Deserialize(15465), smtpSessionState.MailItem.TargetDomain, session.Status.TotalMessageSent));
        session.BeginReset(ProcessSmtpStateMachineCallback, smtpSessionState);
    }

    /// <summary>
    /// Sets State to Quitting before BeginQuit so the callback runs EndQuit and removes the
    /// session; no new item is picked here.
    /// </summary>
    private void NextMailItemOrCloseSession(DeliveryContext smtpSessionState)
    {
        smtpSessionState.State = DeliveryState.Quitting;
        smtpSessionState.Session.BeginQuit(new AsyncCallback(ProcessSmtpStateMachineCallback), smtpSessionState);
    }

    // asynchronous connection stage process.
    private void ProcessConnectionEstablishment(IAsyncResult ar)
    {
        // Handles the Initial step: the MX answer becomes the server list and the first entry is
        // connected. Servers keep the order the records came back in; nothing here sorts them by
        // Preference.
        DeliveryContext smtpSessionState = ar.AsyncState as DeliveryContext;

        // Set Default.
        DNS_MX_DATA[] dnsResults = null;
        SmtpServer[] newDnsResult = null;

        // Catch exceptions.
        try
        {
            // Retrieve results.
            dnsResults = this.dnsProvider.EndQueryMX(ar);

            newDnsResult = new SmtpServer[dnsResults.Length];

            // Notify the mail server to the operator.
            for (int i = 0; i < dnsResults.Length; i++)
            {
                smtpSessionState.LogBuilder.Write(StringTable.Deserialize(15376), dnsResults[i].Preference, dnsResults[i].NameExchange);
                newDnsResult[i] = new SmtpServer(dnsResults[i].NameExchange, this.Port);
            }
        }
        catch (JalvaRia.Net.Dns.DnsPermErrorException e)
        {
            // there is no MX or AAAA records ?
            if (e.NativeErrorCode == DnsInfoNoRecords)
            {
                // A no-records answer makes the target domain itself the only server, on Port, and
                // sets FallbackUsed.
                smtpSessionState.LogBuilder.Write(StringTable.Deserialize(15850), smtpSessionState.MailItem.TargetDomain);
                // use fall back method.
                smtpSessionState.FallbackUsed = true;
                newDnsResult = new SmtpServer[1];
                newDnsResult[0] = new SmtpServer(smtpSessionState.MailItem.TargetDomain, this.Port);
            }
            else
            {
                // Other DNS errors reach the callback's catch while Servers is still the empty
                // array from the start, so 0 < -1 fails and the item goes to retry handling as a
                // temporary error.
                throw e;
            }
        }

        // ServerIndex is reset along with the new list so failover counts from the first server.
        smtpSessionState.Servers = newDnsResult;
        smtpSessionState.ServerIndex = 0;

        smtpSessionState.State = DeliveryState.Connecting;
        smtpSessionState.Session.BeginConnect(newDnsResult[0], ProcessSmtpStateMachineCallback, smtpSessionState);
    }

    /// <summary>
    /// Every asynchronous step completes here; State says which End call finishes the step, and
    /// each step sets the new State before its Begin call, since the next callback reads it.
    /// </summary>
    private void ProcessSmtpStateMachineCallback(IAsyncResult ar)
    {
        DeliveryContext smtpSessionState = ar.AsyncState as DeliveryContext;
        DeliveryState state = smtpSessionState.State;

        try
        {
            switch (state)
            {
                case DeliveryState.Initial:
                    ProcessConnectionEstablishment(ar);
                    break;
                case DeliveryState.Connecting:
                    // End calls throw on failure; the catch below then chooses between the next
                    // server and the retry path.
                    smtpSessionState.Session.EndConnect(ar);
                    smtpSessionState.State = DeliveryState.Authenticating;
                    smtpSessionState.Session.BeginAuthenticate(new AsyncCallback(ProcessSmtpStateMachineCallback), smtpSessionState);
                    break;
                case DeliveryState.Authenticating:
                    smtpSessionState.Session.EndAuthenticate(ar);
                    smtpSessionState.State = DeliveryState.Sending;
                    smtpSessionState.Session.BeginSend(smtpSessionState.MailItem.DeliveryItem, new AsyncCallback(ProcessSmtpStateMachineCallback), smtpSessionState);
                    break;
                case DeliveryState.Sending:
                    smtpSessionState.Session.EndSend(ar);
                    // Both flags are set before the item is handed to the delivered queue.
                    smtpSessionState.MailItem.Delivered = true;
                    smtpSessionState.MailItem.Completed = true;
                    this.ProcessSmtpMailItemDelivered(ar);
                    // The session is reused for another item or quit; it is not closed here.
                    AttachForAnotherDelivery(smtpSessionState);
                    break;
                case DeliveryState.Resetting:
                    smtpSessionState.Session.EndReset(ar);
                    smtpSessionState.State = DeliveryState.Sending;
                    smtpSessionState.Session.BeginSend(smtpSessionState.MailItem.DeliveryItem, new AsyncCallback(ProcessSmtpStateMachineCallback), smtpSessionState);
                    break;
                case DeliveryState.Quitting:
                    try
                    {
                        smtpSessionState.Session.EndQuit(ar);
                    }
                    catch
                    {
                        // target smtp server may close connection before we
                        // notice the connection has been closed; so we don't
                        // care as long as it sent session.
                    }
                    // Final step of a session: it is dropped from Sessions and no further callback
                    // is started for this context.
                    this.Sessions.Remove(smtpSessionState.Session);
                    break;
            }
        }
        catch (Exception ex)
        {
            // The whole session log is printed on any failure, before failover or retry.
            smtpSessionState.LogBuilder.Write(StringTable.Deserialize(15789), ex.ToString());
            Console.WriteLine(smtpSessionState.LogBuilder.Log);

            if (NoticeAndProceedToNextServer(smtpSessionState, ex) == true)
            {
                // ServerIndex was advanced by NoticeAndProceedToNextServer, so this reconnects the
                // same session to the next server in the list, starting again from Connecting.
                smtpSessionState.State = DeliveryState.Connecting;
                smtpSessionState.Session.BeginConnect(smtpSessionState.Servers[smtpSessionState.ServerIndex], new AsyncCallback(ProcessSmtpStateMachineCallback), smtpSessionState);
                return;
            }

            // else there is no more servers.
            ProcessSmtpMailItemRetry(ar, ex);
        }
    }

    /// <summary>
    /// Returns true when the caller should reconnect to Servers[ServerIndex]. With three servers at
    /// index 0, a temporary SmtpServerException or any non-SMTP exception moves to index 1 and
    /// returns true; a permanent SmtpServerException, or a failure at index 2, returns false.
    /// </summary>
    private bool NoticeAndProceedToNextServer(DeliveryContext sd, Exception ex)
    {
        bool noRetry = sd.NoRetry;

        if (noRetry == true)
        {
            return true;
        }

        if (sd.ServerIndex < sd.Servers.Length - 1)
        {
            bool isContinue;

            if ((ex is JalvaRia.Net.Client.Smtp.SmtpServerException) != false)
            {
                isContinue = ((ex as JalvaRia.Net.Client.Smtp.SmtpServerException).IsTemporalError);
            }
            else
            {
                // if other error occured, then always try to use a next SMTP server.
                isContinue = true;
            }

            if (isContinue == true)
            {
                sd.ServerIndex++;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Logs success, prints the log and passes the item to the connector queue as delivered.
    /// </summary>
    private void ProcessSmtpMailItemDelivered(IAsyncResult ar)
    {
        DeliveryContext smtpSessionState = ar.AsyncState as DeliveryContext;
        smtpSessionState.LogBuilder.Write(StringTable.Deserialize(15769));
        Console.WriteLine(smtpSessionState.LogBuilder.Log);
        this.ConnectorQueue.PutDeliveredMessage(smtpSessionState.MailItem);
    }

    /// <summary>
    /// Called once no server is left to try. Only an SmtpServerException can mark an error
    /// permanent; any other exception counts as temporary. The attempt is recorded in History
    /// either way.
    /// </summary>
    private void ProcessSmtpMailItemRetry(IAsyncResult ar, Exception ex)
    {
        DeliveryContext smtpSessionState = ar.AsyncState as DeliveryContext;

        bool isTempError = true;
        JalvaRia.Net.Client.Smtp.SmtpServerException smtpException = ex as JalvaRia.Net.Client.Smtp.SmtpServerException;

        if (smtpException != null)
        {
            isTempError = smtpException.IsTemporalError;
        }

        smtpSessionState.MailItem.History.Add(new DeliveryHistory()
        {
            InnerException = ex,
            TimeTried = DateTime.Now
        });

        smtpSessionState.MailItem.IsSubmittedToConnectorManager = false;

        // Should remove it from the sessions list. It may be a 'session not found' exception
        // if the exception has been raised because of a time out.
        this.Sessions.Remove(smtpSessionState.Session);

        // If the exception is I/O related or it throws a exception which considered itself as temporal
        // error then we will try it later time.
        if (isTempError)
        {
            // The new due time is set before the item goes back, so HandleBeforeSelectMailItem
            // skips it until then.
            PutMailItemInRetryQueueIfTempError(smtpSessionState.MailItem, ex);
            this.ConnectorQueue.PutRetryMessage(smtpSessionState.MailItem);
        }
        else
        {
            this.ConnectorQueue.PutFailedMessage(smtpSessionState.MailItem);
        }
    }

    /// <summary>
    /// Fixed five-minute delay from now, whatever the exception or the number of earlier attempts
    /// in History.
    /// </summary>
    private void PutMailItemInRetryQueueIfTempError(MailItem mailItem, Exception ex)
    {
        mailItem.NextTimeToDeliver = DateTime.Now.AddMinutes(5);
        return;
    }

    private void RunProcessLoop()
    {
        ProcessLoop();
    }

    // ActionPolicy
    private class DeliveryPolicy
    {
        /// <summary>
        /// Both checks always return false, so no domain or session is ever blocked and both queue
        /// filters depend on due time only.
        /// </summary>
        public bool IsDomainBlocked(MailDeliveryWorker worker, string domain)
        {
            return false;
        }
        public bool IsSessionBlocked(MailDeliveryWorker worker, SmtpSession session)
        {
            return false;
        }
    }
    /// <summary>
    /// Carries one delivery through all its callbacks as AsyncState; when a session is reused, the
    /// same context takes the next MailItem.
    /// </summary>
    private class DeliveryContext
    {
        private DeliveryState state;
        public DeliveryState State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }

        private JalvaRia.Net.Client.Smtp.SmtpSession session;
        public JalvaRia.Net.Client.Smtp.SmtpSession Session
        {
            get
            {
                return session;
            }
            set
            {
                session = value;
            }
        }

        private JalvaRia.Net.Client.Smtp.SmtpServer[] servers;
        public JalvaRia.Net.Client.Smtp.SmtpServer[] Servers
        {
            get
            {
                return servers;
            }
            set
            {
                servers = value;
            }
        }

        /// <summary>
        /// Index into Servers of the server being tried; only NoticeAndProceedToNextServer advances
        /// it.
        /// </summary>
        private int serverIndex;
        public int ServerIndex
        {
            get
            {
                return serverIndex;
            }
            set
            {
                serverIndex = value;
            }
        }

        private JalvaRia.Net.Queue.MailItem mailItem;
        public JalvaRia.Net.Queue.MailItem MailItem
        {
            get
            {
                return mailItem;
            }
            set
            {
                mailItem = value;
            }
        }

        private bool noRetry;
        public bool NoRetry
        {
            get
            {
                return noRetry;
            }
            set
            {
                noRetry = value;
            }
        }

        private bool viaMxLookup;
        public bool ViaMxLookup
        {
            get
            {
                return viaMxLookup;
            }
            set
            {
                viaMxLookup = value;
            }
        }

        private SimpleLogBuilder logBuilder;
        public SimpleLogBuilder LogBuilder
        {
            get
            {
                return logBuilder;
            }
            set
            {
                logBuilder = value;
            }
        }

        private bool fallbackUsed;
        public bool FallbackUsed
        {
            get
            {
                return fallbackUsed;
            }
            set
            {
                fallbackUsed = value;
            }
        }
    }

    /// <summary>
    /// Initial occurs only with MX lookup; Resetting follows a successful send when the session is
    /// reused, and Quitting ends the session.
    /// </summary>
    private enum DeliveryState
    {
        Initial = 0,
        Connecting = 1,
        Authenticating = 2,
        Sending = 3,
        Resetting = 4,
        Quitting = 5
    }
}
