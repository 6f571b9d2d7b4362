using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DkimInboundAgent;
using Microsoft.Exchange.Data.Transport.Smtp;
using TransportHost;
using Xunit;

namespace DkimAgents.Tests
{
    /// <summary>
    /// The rules the inbound agent's job rests on, each through the agent with its settings file.
    /// Outcomes: the rejection text, "untouched" when no header was stamped, or the stamped
    /// Authentication-Results.
    /// </summary>
    [Collection(AgentSettings.Collection)]
    public class InboundRulesTests
    {
        private static readonly byte[] Relayed = Encoding.ASCII.GetBytes(
            "Received: from mail.example.org (mail.example.org [192.0.2.10]) by relay.example.com with ESMTP; Fri, 11 Dec 2026 09:30:05 +0000\r\n")
            .Concat(InboundAgentTests.Signed).ToArray();

        private static string Outcome(string[] settings, byte[] message, SmtpSession session)
        {
            using (InboundSettings.With(settings))
            {
                string receivedSpf, authenticationResults;
                string rejection = InboundAgentTests.Receive(message, session, out receivedSpf, out authenticationResults);
                return rejection ?? (receivedSpf == null ? "untouched" : receivedSpf.Substring(receivedSpf.IndexOf("client-ip=")).Split(';')[0] + " " + authenticationResults);
            }
        }

        [Theory]
        [InlineData("TrustedIPAddresses 198.51.100.0/24=", "198.51.100.77", "untouched")]
        [InlineData("SourceIPRejectConfig 203.0.113.0/28=550 5.7.1 Net %IP% blocked", "203.0.113.9", "550 5.7.1 Net 203.0.113.9 blocked(block)")]
        [InlineData("SourceIPRejectConfig 203.0.113.0/28=451 4.7 Net %IP% busy", "203.0.113.9", "451 4.0.0 Net 203.0.113.9 busy(block)")]
        [InlineData("SourceIPRejectConfig 203.0.113.0/28=550 5.7.1 Net %IP% blocked", "203.0.113.17", "550 5.7.23 SPF does not allow 203.0.113.17 to send for alice@example.org(block)")]
        public void TrustedAndBlockedListsMatchAddressesAndRanges(string setting, string remoteIP, string outcome)
        {
            Assert.Equal(outcome, Outcome(new[] { setting }, InboundAgentTests.Signed, Host.Session(remoteIP, "mail.example.org")));
        }

        [Theory]
        [InlineData("TrustedSenderOrDomain example.org=", "untouched")]
        [InlineData("TrustedSenderOrDomain /^alice@example\\.org$/=", "untouched")]
        [InlineData("TrustedSenderOrDomain /^bob@/=", "550 5.7.23 SPF does not allow 192.0.2.99 to send for alice@example.org(block)")]
        [InlineData("SenderOrHeloDomainRejectConfig /example\\.(org|net)$/=550 5.7.1 Domain refused", "550 5.7.1 Domain refused(block)")]
        [InlineData("SenderOrHeloDomainRejectConfig alice@example.org=550 5.7.1 Sender refused", "550 5.7.1 Sender refused(block)")]
        public void SenderAndDomainEntriesMatchExactlyOrByRegex(string setting, string outcome)
        {
            Assert.Equal(outcome, Outcome(new[] { setting }, InboundAgentTests.Signed, Host.Session("192.0.2.99", "mail.example.org")));
        }

        [Theory]
        [InlineData(new[] { "DomainsIgnoredSpfResult example.org=" }, false, "192.0.2.99", "client-ip=192.0.2.99 mx.example.com; spf=fail smtp.mailfrom=alice@example.org; dkim=pass header.d=example.org header.s=sample; dmarc=permerror header.from=example.org")]
        [InlineData(new[] { "DkimResultRejectConfig Error=550 5.7.20 DKIM failed" }, true, "192.0.2.10", "550 5.7.20 DKIM failed(block)")]
        [InlineData(new[] { "DkimResultRejectConfig BodyHashError=550 5.7.20 Body altered after signing", "DkimResultRejectConfig Error=550 5.7.21 DKIM error" }, true, "192.0.2.10", "550 5.7.21 DKIM error(block)")]
        [InlineData(new[] { "DkimResultRejectConfig Error=550 5.7.20 DKIM failed", "DomainsIgnoredDkimResult example.org=" }, true, "192.0.2.10", "client-ip=192.0.2.10 mx.example.com; spf=pass smtp.mailfrom=alice@example.org; dkim=fail header.d=example.org header.s=sample; dmarc=permerror header.from=example.org")]
        [InlineData(new[] { "DmarcResultRejectConfig PermError=550 5.7.1 DMARC error" }, false, "192.0.2.10", "550 5.7.1 DMARC error(block)")]
        [InlineData(new[] { "DmarcResultRejectConfig PermError=550 5.7.1 DMARC error", "DomainsIgnoredDmarcResult /example/=" }, false, "192.0.2.10", "client-ip=192.0.2.10 mx.example.com; spf=pass smtp.mailfrom=alice@example.org; dkim=pass header.d=example.org header.s=sample; dmarc=permerror header.from=example.org")]
        [InlineData(new[] { "DomainsIgnoredBodyHashError example.org=" }, true, "192.0.2.10", "client-ip=192.0.2.10 mx.example.com; spf=pass smtp.mailfrom=alice@example.org; dkim=pass header.d=example.org header.s=sample; dmarc=permerror header.from=example.org")]
        public void ResultsRejectUnlessTheirDomainIsIgnored(string[] settings, bool altered, string remoteIP, string outcome)
        {
            Assert.Equal(outcome, Outcome(settings, altered ? InboundAgentTests.Altered : InboundAgentTests.Signed, Host.Session(remoteIP, "mail.example.org")));
        }

        [Theory]
        [InlineData(new string[0], "10.0.0.5", "relay.example.com", "client-ip=192.0.2.10")]
        [InlineData(new[] { "IgnoredGatewayIPAddressesForSpfCheck 203.0.113.0/24=" }, "203.0.113.5", "gw1.example.com", "client-ip=192.0.2.10")]
        [InlineData(new[] { "IgnoredGatewayNameForSpfCheck /^gw\\d+\\.example\\.com$/=" }, "203.0.113.5", "gw1.example.com", "client-ip=192.0.2.10")]
        [InlineData(new string[0], "203.0.113.5", "gw1.example.com", "550 5.7.23 SPF does not allow 203.0.113.5 to send for alice@example.org(block)")]
        public void CheckIPsComeFromTheReceivedHeaders(string[] settings, string remoteIP, string helo, string outcome)
        {
            Assert.StartsWith(outcome, Outcome(settings, Relayed, Host.Session(remoteIP, helo)));
        }

        [Fact]
        public void LastExternalAddressIsCheckedWhenSetToBe()
        {
            SmtpSession session = Host.Session("10.0.0.5", "relay.example.com");
            session.LastExternalIPAddress = IPAddress.Parse("192.0.2.10");

            Assert.StartsWith("client-ip=192.0.2.10", Outcome(new[] { "ExternalIPAddressConfig UseLastExternalIPAddress=true" }, InboundAgentTests.Signed, session));
        }

        [Theory]
        [InlineData("550 5.7.1 Mail refused here", "550", "5.7.1", "Mail refused here")]
        [InlineData("451 4.7.1 Try again later", "451", "4.7.1", "Try again later")]
        [InlineData("550 refused", "550", "5.0.0", "")]
        [InlineData("refused", "553", "5.0.0", "")]
        [InlineData("55x 5.7.1 Odd status", "553", "5.7.1", "Odd status")]
        public void RejectionEntriesParse(string value, string status, string enhanced, string text)
        {
            SmtpRejectionConfig entry = new SmtpRejectionConfig("Fail", value);

            Assert.Equal(new[] { status, enhanced, text }, new[] { entry.StatusCode, entry.EnhancedStatusCode, entry.ResponseMessage });
        }

        [Fact]
        public void DebugLogIsWrittenWhenTrackedOrWhenTheCheckThrows()
        {
            Assert.True(LogGrows("TrackingConfig TrackingSender=alice@example.org", "TrackingConfig TrackingSourceIP=192.0.2.10"));
            Assert.False(LogGrows("TrackingConfig TrackingSender=alice@example.org", "TrackingConfig TrackingSourceIP=192.0.2.11"));
            Assert.True(LogGrows("TrackingConfig TrackingSourceIP=192.0.2.11", "SourceIPRejectConfig not-an-address=550 5.7.1 x"));
        }

        private static bool LogGrows(params string[] settings)
        {
            string folder = Path.GetDirectoryName(typeof(DkimInboundFactory).Assembly.Location);
            long before = Directory.GetFiles(folder, "*Log_*.txt").Sum(file => new FileInfo(file).Length);
            Outcome(settings, InboundAgentTests.Signed, Host.Session("192.0.2.10", "mail.example.org"));
            return Directory.GetFiles(folder, "*Log_*.txt").Sum(file => new FileInfo(file).Length) > before;
        }
    }
}
