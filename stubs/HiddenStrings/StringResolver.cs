// Stand-in for the inbound agent's hidden string table. The encoded table is not in these sources
// and nothing here decodes it: each id gives a distinct mark that holds no text.
internal static class StringResolver
{
    public static string dx(int id)
    {
        return HiddenMark.For(id);
    }
}
