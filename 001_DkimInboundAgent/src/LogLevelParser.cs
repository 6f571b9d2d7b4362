/*
 * Maps config text to a log level: FullDebug only on a case-insensitive match with
 * StringResolver.dx's string, and OnlyError for anything else.
 */
using DkimInboundAgent;

internal class LogLevelParser
{
    public static DkimAgentLogLevel ParseLogLevel(string level)
    {
        if (string.IsNullOrEmpty(level))
        {
            return DkimAgentLogLevel.OnlyError;
        }

        if (string.Compare(level, StringResolver.dx(23685), true) != 0)
        {
            return DkimAgentLogLevel.OnlyError;
        }

        return DkimAgentLogLevel.FullDebug;
    }
}
