// Stand-in for the mail server's receive-agent API (Microsoft.Exchange.Data.Transport.Smtp).
using System.Net;

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    /// <summary>
    /// A receive agent; the host raises its end-of-data event through RaiseEndOfData.
    /// </summary>
    public abstract class SmtpReceiveAgent
    {
        protected event EndOfDataEventHandler OnEndOfData;

        public void RaiseEndOfData(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            if (OnEndOfData != null)
            {
                OnEndOfData(source, e);
            }
        }
    }

    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
    }

    /// <summary>
    /// Lets an agent reject the message; the rejection is kept for the host to answer with.
    /// </summary>
    public class ReceiveMessageEventSource
    {
        public SmtpResponse? Rejection { get; private set; }

        public void RejectMessage(SmtpResponse response)
        {
            Rejection = response;
        }
    }

    public class EndOfDataEventArgs
    {
        public EndOfDataEventArgs(MailItem mailItem, SmtpSession smtpSession)
        {
            MailItem = mailItem;
            SmtpSession = smtpSession;
        }

        public MailItem MailItem { get; }

        public SmtpSession SmtpSession { get; }
    }

    /// <summary>
    /// How the sending side of a session authenticated.
    /// </summary>
    public enum AuthenticationSource
    {
        Anonymous,
        Organization,
        Partner
    }

    /// <summary>
    /// The SMTP session a message arrived on.
    /// </summary>
    public class SmtpSession
    {
        public IPEndPoint RemoteEndPoint { get; set; }

        public IPEndPoint LocalEndPoint { get; set; }

        public IPAddress LastExternalIPAddress { get; set; }

        public string HelloDomain { get; set; }

        public AuthenticationSource AuthenticationSource { get; set; }

        public bool AntispamBypass { get; set; }

        public bool IsExternalConnection { get; set; }
    }
}
