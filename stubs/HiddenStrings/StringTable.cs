// Stand-in for the library's hidden string table. The encoded table is not in these sources and
// nothing here decodes it: each id gives a distinct mark of private-use characters that holds no
// text, so its caller runs on (an empty string would not do, since LastIndexOf("") matches).
internal static class StringTable
{
    public static string bfd(int id)
    {
        return HiddenMark.For(id);
    }

    public static string Get(int id)
    {
        return HiddenMark.For(id);
    }
}
