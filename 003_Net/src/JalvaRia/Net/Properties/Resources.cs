namespace JalvaRia.Net.Properties
{
    /// <summary>
    /// The library's resource strings: the text content type and the parameter names that
    /// MimeContainer reports.
    /// </summary>
    internal static class Resources
    {
        internal const string TextContentType = "text/";
        internal const string ItemParameterName = "item";
        internal const string ValueParameterName = "value";
    }
}
