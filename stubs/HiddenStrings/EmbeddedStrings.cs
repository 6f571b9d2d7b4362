// Stand-in for the outbound agent's hidden string table. The encoded table is not in these
// sources and nothing here decodes it: each id gives a distinct mark that holds no text.
internal static class EmbeddedStrings
{
    public static string GetString(int id)
    {
        return HiddenMark.For(id);
    }
}
