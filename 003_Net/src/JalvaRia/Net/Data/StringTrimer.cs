namespace JalvaRia.Net.Data
{
    /// <summary>
    /// Common characters used when parsing RFC 5322 headers
    /// </summary>
    public static class StringTrimer
    {
        /// <summary>
        /// LF ASCII value 10
        /// </summary>
        public static char LF = (char)10;
        /// <summary>
        /// CR ASCII value 13
        /// </summary>
        public static char CR = (char)13;
        /// <summary>
        /// SP ASCII value 32
        /// </summary>
        public static char SP = (char)32;
        /// <summary>
        /// TAB ASCII value 9
        /// </summary>
        public static char TAB = (char)9;
        /// <summary>
        /// Colon
        /// </summary>
        public static char Colon = ':';
        /// <summary>
        /// Semicolon
        /// </summary>
        public static char Semicolon = ';';
        /// <summary>
        /// Quote
        /// </summary>
        public static char Quote = '"';
        /// <summary>
        /// Space and tab
        /// </summary>
        public static char[] WSP = { SP, TAB };
        /// <summary>
        /// CR, LF, TAB
        /// </summary>
        public static char[] FWS = { CR, LF, TAB };
        /// <summary>
        /// CR, LF
        /// </summary>
        public static char[] CRLF = { CR, LF };
        /// <summary>
        /// Space, Tab or <see cref="CRLF"/>
        /// </summary>
        public static char[] WSP_CRLF = { SP, TAB, CR, LF };
        /// <summary>
        /// Space, Tab or <see cref="CRLF"/> or Quote
        /// </summary>
        public static char[] WSP_CRLF_Quote = { SP, TAB, CR, LF, Quote };
        /// <summary>
        /// Square brackets and parentheses
        /// </summary>
        public static char[] BracketAndParentheses = { '[', ']', '(', ')' };
        /// <summary>
        /// Semicolon and square brackets
        /// </summary>
        public static char[] SemicolonAndBrackets = { Semicolon, '[', ']' };
    }
}
