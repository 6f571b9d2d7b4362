// Part of the hidden-string stand-ins: the encoded tables are not in these sources. An id maps to
// two private-use characters, distinct for each id and holding no text.
internal static class HiddenMark
{
    public static string For(int id)
    {
        return new string(new char[] { (char)(0xE000 + ((id >> 12) & 0xFFF)), (char)(0xE000 + (id & 0xFFF)) });
    }
}
