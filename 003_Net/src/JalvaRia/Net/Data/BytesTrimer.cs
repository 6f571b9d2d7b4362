using System;

namespace JalvaRia.Net.Data
{
    /// <summary>
    /// Common bytes trimers.
    /// </summary>
    public static class BytesTrimer
    {
        /// <summary>
        /// Line Feed = \n
        /// </summary>
        public static byte LF = 10;

        /// <summary>
        /// Carriage return
        /// </summary>
        public static byte CR = 13;

        /// <summary>
        /// Space chracater
        /// </summary>
        public static byte SP = 32;

        /// <summary>
        /// TAB character
        /// </summary>
        public static byte TAB = 9;

        /// <summary>
        /// Colon character.
        /// </summary>
        public static byte Colon = 58;

        /// <summary>
        /// Semicolon character.
        /// </summary>
        public static byte Semicolon = 59;

        /// <summary>
        /// <Space><TAB>
        /// </summary>
        public static byte[] WSP = new byte[] { SP, TAB };

        /// <summary>
        /// Mail new line <CR><LF>
        /// </summary>
        public static byte[] CRLF = new byte[] { CR, LF };

        /// <summary>
        /// Space,TAB,CR or LF.
        /// </summary>
        public static byte[] WSP_CRLF = new byte[] { SP, TAB, CR, LF };

        /// <summary>
        /// Double quote, Space, TAB, CR and LF
        /// </summary>
        public static byte[] SpaceLineQuote = new byte[] { SP, 34, TAB, CR, LF };
    }
}
