/*
 * FullDebug, or OnlyError, which is the parser's result for every other input.
 */
namespace DkimInboundAgent
{
    public enum DkimAgentLogLevel
    {
        FullDebug,
        OnlyError
    }

}
