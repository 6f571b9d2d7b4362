/*
 * Each row gives a test domain, a sender address and the result SpfAuthenticator must return for
 * alice at that domain, so every outcome rests on the records the test DNS server holds for those
 * names.
 */
using JalvaRia.Net.Spf;
using Xunit;

namespace DkimAgents.Tests
{
    /// <summary>
    /// SpfAuthenticator on its own against the test DNS server: each mechanism with and without a
    /// domain or CIDR length.
    /// </summary>
    [Collection(AgentSettings.Collection)]
    public class SpfTests
    {
        /// <summary>
        /// Several domains appear with a matching and a non-matching address; includefail.spf.test
        /// expects none rather than fail.
        /// </summary>
        [Theory]
        [InlineData("a.spf.test", "198.51.100.20", SpfResult.pass)]
        [InlineData("a.spf.test", "198.51.100.21", SpfResult.fail)]
        [InlineData("a24.spf.test", "198.51.100.77", SpfResult.pass)]
        [InlineData("mx24.spf.test", "192.0.2.88", SpfResult.pass)]
        [InlineData("mx24.spf.test", "198.51.100.88", SpfResult.fail)]
        [InlineData("ptr.spf.test", "198.51.100.40", SpfResult.pass)]
        [InlineData("include.spf.test", "192.0.2.10", SpfResult.pass)]
        [InlineData("include.spf.test", "192.0.2.11", SpfResult.softfail)]
        [InlineData("includefail.spf.test", "198.51.100.21", SpfResult.none)]
        [InlineData("exists6.spf.test", "2001:db8::25", SpfResult.pass)]
        public void MechanismsMatchTheSenderAddress(string domain, string senderIP, SpfResult result)
        {
            Assert.Equal(result, new SpfAuthenticator().Authenticate("alice@" + domain, senderIP).Result);
        }
    }
}
