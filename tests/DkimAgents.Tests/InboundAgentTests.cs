using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using JalvaRia.Net.Dkim;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using MimeKit;
using TransportHost;
using Xunit;

namespace DkimAgents.Tests
{
    /// <summary>
    /// The inbound agent as TransportHost runs it (factory, stand-in host, agent, settings file)
    /// on the shipped samples, against the test DNS server.
    /// </summary>
    [Collection(AgentSettings.Collection)]
    public class InboundAgentTests
    {
        internal static readonly byte[] Signed = File.ReadAllBytes("messages/inbound-signed.eml");
        internal static readonly byte[] Altered = File.ReadAllBytes("messages/inbound-altered.eml");

        /// <summary>
        /// Runs the agent; returns the rejection text, or the stamped header values.
        /// </summary>
        internal static string Receive(byte[] message, SmtpSession session, out string receivedSpf, out string authenticationResults)
        {
            MailItem mailItem;
            ReceiveMessageEventSource source = Host.Receive(message, session, "alice@example.org", out mailItem);
            HeaderList headers = MimeMessage.Load(new MemoryStream(Host.ReadAll(mailItem))).Headers;
            receivedSpf = Unfolded(headers["Received-SPF"]);
            authenticationResults = Unfolded(headers["Authentication-Results"]);
            return source.Rejection.HasValue ? source.Rejection.Value.ToString() : null;
        }

        private static string Unfolded(string value)
        {
            return value == null ? null : Regex.Replace(value, @"\s+", " ");
        }

        internal static string Receive(byte[] message, string remoteIP, out string receivedSpf, out string authenticationResults)
        {
            return Receive(message, Host.Session(remoteIP, "mail.example.org"), out receivedSpf, out authenticationResults);
        }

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
            Assert.StartsWith("Received: from mail.example.org (mail.example.org [198.51.100.25])", Encoding.ASCII.GetString(after));
        }

        [Fact]
        public void SignedMailFromAnAllowedIPIsStampedWithPasses()
        {
            string receivedSpf, authenticationResults;
            Assert.Null(Receive(Signed, "192.0.2.10", out receivedSpf, out authenticationResults));

            Assert.StartsWith("pass (mx.example.com: domain of alice@example.org designates 192.0.2.10 as permitted sender) client-ip=192.0.2.10;", receivedSpf);
            Assert.Equal("mx.example.com; spf=pass smtp.mailfrom=alice@example.org; dkim=pass header.d=example.org header.s=sample; dmarc=permerror header.from=example.org",
                authenticationResults);
        }

        [Fact]
        public void ChangedBodyFailsDkim()
        {
            string receivedSpf, authenticationResults;
            Assert.Null(Receive(Altered, "192.0.2.10", out receivedSpf, out authenticationResults));

            Assert.Contains("dkim=fail header.d=example.org", authenticationResults);
            // Checking every signature keeps the authenticator's settings.
            DkimAuthenticationContext context = Assert.Single(new DkimAuthenticator { IgnoreBodyHashError = true }.AuthenticateAll(Altered));
            Assert.Equal((DkimResult.pass, false), (context.Result, context.BodyHashVerified));
        }

        [Fact]
        public void DisallowedIPIsRejectedWithTheSpfFailEntry()
        {
            string receivedSpf, authenticationResults;
            string rejection = Receive(Signed, "192.0.2.99", out receivedSpf, out authenticationResults);

            Assert.Equal("550 5.7.23 SPF does not allow 192.0.2.99 to send for alice@example.org(block)", rejection);
            Assert.Null(receivedSpf);
        }
    }
}
