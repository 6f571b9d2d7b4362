using Xunit;

namespace DkimAgents.Tests
{
    /// <summary>
    /// Tests that run an agent share its settings files beside the DLLs, so they run one at a time.
    /// </summary>
    [CollectionDefinition(AgentSettings.Collection)]
    public class AgentSettings
    {
        public const string Collection = "agents";
    }
}
