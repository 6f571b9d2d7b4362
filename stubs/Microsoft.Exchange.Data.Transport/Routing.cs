// Stand-in for the mail server's routing-agent API (Microsoft.Exchange.Data.Transport.Routing).
namespace Microsoft.Exchange.Data.Transport.Routing
{
    public delegate void CategorizedMessageEventHandler(CategorizedMessageEventSource source, QueuedMessageEventArgs e);

    /// <summary>
    /// A routing agent; the host raises its categorized event through RaiseCategorizedMessage.
    /// </summary>
    public abstract class RoutingAgent
    {
        protected event CategorizedMessageEventHandler OnCategorizedMessage;

        public void RaiseCategorizedMessage(CategorizedMessageEventSource source, QueuedMessageEventArgs e)
        {
            if (OnCategorizedMessage != null)
            {
                OnCategorizedMessage(source, e);
            }
        }
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }

    public class CategorizedMessageEventSource
    {
    }

    public class QueuedMessageEventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; }
    }
}
