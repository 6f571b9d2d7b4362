/*
 * Exchange SMTP receive factory; each CreateAgent call returns a new DkimInboundAgent and does not
 * use the server argument.
 */
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace DkimInboundAgent
{
    public sealed class DkimInboundFactory : SmtpReceiveAgentFactory
    {
        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            return new DkimInboundAgent();
        }
    }
}
