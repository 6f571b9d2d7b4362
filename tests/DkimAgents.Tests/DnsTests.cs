using System;
using System.Threading;
using JalvaRia.Net.Dns;
using Xunit;

namespace DkimAgents.Tests
{
    /// <summary>
    /// DnsPInvokeProvider through the DNS stand-in against dnsmasq.
    /// </summary>
    [Collection(AgentSettings.Collection)]
    public class DnsTests
    {
        private readonly DnsPInvokeProvider dns = new DnsPInvokeProvider { DnsServerIPAddress = "127.0.0.1" };

        [Fact]
        public void TxtJoinsTheStringsOfARecord()
        {
            DNS_TXT_DATA[] records = dns.QueryTXT("sample._domainkey.example.org", DnsQueryOptions.DNS_QUERY_STANDARD);

            Assert.Single(records);
            Assert.StartsWith("v=DKIM1; k=rsa; p=MIIB", records[0].Text);
            Assert.EndsWith("IDAQAB", records[0].Text);
        }

        [Fact]
        public void AReturnsTheAddress()
        {
            Assert.Equal("192.0.2.10", Assert.Single(dns.QueryA("mail.example.org", DnsQueryOptions.DNS_QUERY_STANDARD)).AddressString);
        }

        [Fact]
        public void AaaaReturnsTheAddress()
        {
            Assert.Equal("2001:db8::25", Assert.Single(dns.QueryAAAA("v6.example.org", DnsQueryOptions.DNS_QUERY_STANDARD)).AddressString);
        }

        [Fact]
        public void MxIsSortedByPreference()
        {
            DNS_MX_DATA[] records = dns.QueryMX("example.com", DnsQueryOptions.DNS_QUERY_STANDARD);

            Assert.Equal(new[] { "mx1.example.com", "mx2.example.com" }, Array.ConvertAll(records, r => r.NameExchange));
            Assert.Equal(new[] { 10, 20 }, Array.ConvertAll(records, r => r.Preference));
        }

        [Fact]
        public void PtrReturnsTheHostName()
        {
            Assert.Equal("mail.example.org", Assert.Single(dns.QueryPTR("192.0.2.10", DnsQueryOptions.DNS_QUERY_STANDARD)).NameHost);
        }

        [Fact]
        public void UnknownNameGivesNoRecordsUnderSuppressNoNameError()
        {
            Assert.Empty(dns.QueryTXT("nothere.example.org", DnsQueryOptions.DNS_QUERY_STANDARD));
            Assert.Throws<DnsPermErrorException>(() => new DnsPInvokeProvider(false).QueryTXT("nothere.example.org", DnsQueryOptions.DNS_QUERY_STANDARD));
        }

        [Fact]
        public void AsyncMxLookupEndsWithTheRecords()
        {
            DnsQueryAsyncProvider provider = new DnsQueryAsyncProvider();
            ManualResetEventSlim called = new ManualResetEventSlim();

            IAsyncResult pending = provider.BeginQueryMX("example.com", DnsQueryOptions.DNS_QUERY_STANDARD, result => called.Set(), "state");
            DNS_MX_DATA[] records = provider.EndQueryMX(pending);

            Assert.Equal("mx1.example.com", records[0].NameExchange);
            Assert.True(called.Wait(5000));
            Assert.Equal("state", pending.AsyncState);
        }
    }
}
