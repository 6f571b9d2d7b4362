/*
 * Runs the outbound agent through TransportHost's Host.Route and checks what leaves it. Mail from
 * the signing domain gains a DKIM signature that DkimAuthenticator accepts for example.org, mail
 * from another domain passes through byte for byte, and a NewMailFrom value in the signer's ini
 * file rewrites the envelope sender except for the null path. That ini file is edited in place, so
 * the class joins the AgentSettings collection, which keeps xUnit from running it alongside the
 * other tests in that collection.
 */
using System.IO;
using DkimOutboundAgent;
using JalvaRia.Net.Dkim;
using Microsoft.Exchange.Data.Transport;
using TransportHost;
using Xunit;

namespace DkimAgents.Tests
{
    /// <summary>
    /// The outbound agent as TransportHost runs it, with the signer's stand-in and its settings.
    /// </summary>
    [Collection(AgentSettings.Collection)]
    public class OutboundAgentTests
    {
        /// <summary>
        /// The ini file is found beside the EADKIMMgrObjLib assembly, so the path follows the test
        /// output folder.
        /// </summary>
        private static readonly string SignerSettings = Path.Combine(Path.GetDirectoryName(typeof(EADKIMMgrObjLib.DKIMSigner).Assembly.Location), "EADKIMMgrObjLib.ini");

        [Fact]
        public void MailFromTheSigningDomainIsSignedSoThatTheInboundCheckPasses()
        {
            byte[] signed = Host.ReadAll(Host.Route(File.ReadAllBytes("messages/outbound-example.org.eml"), "alice@example.org", false));

            DkimAuthenticationContext context = new DkimAuthenticator().AuthenticateOne(signed);

            Assert.Equal(DkimResult.pass, context.Result);
            Assert.Equal("example.org", context.Dkim.Domain);
        }

        [Fact]
        public void MailFromAnotherDomainGoesOutAsItCame()
        {
            byte[] message = File.ReadAllBytes("messages/outbound-example.com.eml");

            Assert.Equal(message, Host.ReadAll(Host.Route(message, "carol@example.com", false)));
        }

        [Fact]
        public void NewEnvelopeSenderReplacesAllButTheNullPath()
        {
            string shipped = File.ReadAllText(SignerSettings);
            // Replace fills every empty NewMailFrom= entry; the finally block writes the shipped
            // text back even when an assertion throws.
            File.WriteAllText(SignerSettings, shipped.Replace("NewMailFrom=", "NewMailFrom=bounces@example.org"));
            try
            {
                byte[] message = File.ReadAllBytes("messages/outbound-example.org.eml");

                Assert.Equal("bounces@example.org", Host.Route(message, "alice@example.org", false).FromAddress.ToString());
                Assert.Equal("<>", Host.Route(message, "<>", true).FromAddress.ToString());
            }
            finally
            {
                File.WriteAllText(SignerSettings, shipped);
            }
        }

        [Fact]
        public void WrappedHeaderRepairLeavesInputWithoutHeadersAlone()
        {
            FixWrappedHeaders fix = new FixWrappedHeaders();

            // Fix returns null both for empty input and for text with no header block.
            Assert.Null(fix.Fix(new byte[0]));
            Assert.Null(fix.Fix(System.Text.Encoding.ASCII.GetBytes("no header block here\r\njust text\r\n")));
        }
    }
}
