using Xunit;

namespace DkimAgents.Tests
{
    /// <summary>
    /// Tests that use the DNS server or an agent's settings files beside the DLLs run one at a time,
    /// sharing one DNS server.
    /// </summary>
    [CollectionDefinition(AgentSettings.Collection)]
    public class AgentSettings : ICollectionFixture<DnsServer>
    {
        public const string Collection = "agents";
    }
}
