using System.IO;
using System.Net;
using System.Text;
using DkimInboundAgent;
using DkimOutboundAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using MimeKit.Utils;

namespace TransportHost
{
    /// <summary>
    /// Does the mail server's part around the agents: it receives a message on a session, stamps
    /// its Received header, creates the agent from its factory and raises the agent's event.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// The name of this receiving server in the Received header it writes.
        /// </summary>
        public const string ServerName = "mx.example.com";

        public static SmtpSession Session(string remoteIP, string helo)
        {
            IPAddress remote = IPAddress.Parse(remoteIP);
            return new SmtpSession
            {
                RemoteEndPoint = new IPEndPoint(remote, 25025),
                LocalEndPoint = new IPEndPoint(IPAddress.Loopback, 25),
                HelloDomain = helo,
                AuthenticationSource = AuthenticationSource.Anonymous,
                IsExternalConnection = !JalvaRia.Net.Dns.IPSubnet.IsPrivateAddress(remote.GetAddressBytes())
            };
        }

        /// <summary>
        /// Receives the message on the session and hands it to the inbound agent at end of data;
        /// the returned source holds the agent's rejection, if any.
        /// </summary>
        public static ReceiveMessageEventSource Receive(byte[] message, SmtpSession session, string mailFrom, out MailItem mailItem)
        {
            string received = string.Format("Received: from {0} ({0} [{1}]) by {2} with ESMTP; {3}\r\n",
                session.HelloDomain, session.RemoteEndPoint.Address, ServerName, DateUtils.FormatDate(System.DateTimeOffset.Now));
            MemoryStream stamped = new MemoryStream();
            stamped.Write(Encoding.ASCII.GetBytes(received));
            stamped.Write(message);
            mailItem = new MailItem(stamped.ToArray(), new RoutingAddress(mailFrom));

            ReceiveMessageEventSource source = new ReceiveMessageEventSource();
            SmtpReceiveAgent agent = new DkimInboundFactory().CreateAgent(new SmtpServer());
            agent.RaiseEndOfData(source, new EndOfDataEventArgs(mailItem, session));
            return source;
        }

        /// <summary>
        /// Hands the message to the outbound agent once it is categorized.
        /// </summary>
        public static MailItem Route(byte[] message, string mailFrom, bool isSystemMessage)
        {
            MailItem mailItem = new MailItem(message, new RoutingAddress(mailFrom), isSystemMessage);
            RoutingAgent agent = new DKSignerFactory().CreateAgent(new SmtpServer());
            agent.RaiseCategorizedMessage(new CategorizedMessageEventSource(), new QueuedMessageEventArgs(mailItem));
            return mailItem;
        }

        public static byte[] ReadAll(MailItem mailItem)
        {
            using (Stream stream = mailItem.GetMimeReadStream())
            {
                MemoryStream copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
