using System.IO;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using TransportHost;
using Xunit;

namespace DkimAgents.Tests
{
    /// <summary>
    /// The inbound agent as TransportHost runs it: factory, stand-in host, agent, settings file.
    /// </summary>
    [Collection(AgentSettings.Collection)]
    public class InboundAgentTests
    {
        private static readonly byte[] Signed = File.ReadAllBytes("messages/inbound-signed.eml");

        [Fact]
        public void BlockedSourceIPIsRejectedWithItsEntry()
        {
            MailItem mailItem;
            ReceiveMessageEventSource source = Host.Receive(Signed, Host.Session("203.0.113.66", "mail.example.org"), "alice@example.org", out mailItem);

            Assert.True(source.Rejection.HasValue);
            Assert.Equal("550", source.Rejection.Value.StatusCode);
            Assert.Equal("5.7.1", source.Rejection.Value.EnhancedStatusCode);
            Assert.Equal(new[] { "Mail from 203.0.113.66 is refused(block)" }, source.Rejection.Value.StatusText);
        }

        [Fact]
        public void TrustedSourceIPPassesUntouched()
        {
            MailItem mailItem;
            ReceiveMessageEventSource source = Host.Receive(Signed, Host.Session("198.51.100.25", "mail.example.org"), "alice@example.org", out mailItem);

            Assert.False(source.Rejection.HasValue);
            byte[] after = Host.ReadAll(mailItem);
            Assert.Equal(Signed, after[(after.Length - Signed.Length)..]);
            Assert.StartsWith("Received: from mail.example.org (mail.example.org [198.51.100.25])", System.Text.Encoding.ASCII.GetString(after));
        }
    }
}
