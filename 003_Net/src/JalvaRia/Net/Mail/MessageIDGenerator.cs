using System;

namespace JalvaRia.Net.Mail
{
    /// <summary>
    /// Generates message IDs for SMTP.
    /// </summary>
    public static class MessageIDGenerator
    {
        /// <summary>
        /// Generates a new message ID for use in SMTP headers.
        /// </summary>
        /// <param name="domain">The domain part of the message ID (e.g., example.com).</param>
        /// <returns>A new message ID string that can be used in SMTP e-mail messages.</returns>
        public static string NewMessageID(string domain = null)
        {
            // With no domain the ID is a bare GUID in hyphenated "D" form, with no '@'.
            if (string.IsNullOrEmpty(domain))
            {
                return Guid.NewGuid().ToString("D");
            }

            return string.Format("{0}@{1}", Guid.NewGuid().ToString("D"), domain);
        }

        /// <summary>
        /// Wraps the Message-ID fields input in angle brackets.
        /// </summary>
        /// <param name="input">A Message-ID.</param>
        /// <returns>A Message-ID wrapped in angle brackets.</returns>
        public static string WrapIfNotEmpty(string input)
        {
            // Null or blank input yields an empty string, not "<>".
            if (!StringUtils.IsNullOrBlank(input))
            {
                return string.Format("<{0}>", input);
            }

            return string.Empty;
        }
    }
}
