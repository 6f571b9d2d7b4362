/*
 * Splits strings on separator characters but leaves separators inside double quotes alone, and can
 * also cut a string once at its first separator.
 */
using System;
using System.Collections.Generic;
using System.Text;

class StringSplitter
{
    public static string[] SplitOnce(string input, char separator)
    {
        // With no separator the second element is empty, so callers can always index [1].
        int index = input.IndexOf(separator);
        
        if (index == -1)
            return new string[] { input, String.Empty };
        else
            return new string[] { input.Substring(0, index), input.Substring(index + 1) };
    }

    public static string[] SplitQuoted(string input, char[] separators, char quote = '"', StringSplitOptions options = StringSplitOptions.RemoveEmptyEntries)
    {
        List<string> parts = new List<string>();
        StringBuilder current = new StringBuilder();
        // Pieces are trimmed of the separators plus space and tab, so the array has two more slots
        // than separators.
        char[] trimChars = new char[separators.Length + 2];
        Array.Copy(separators, trimChars, separators.Length);
        trimChars[trimChars.Length - 1] = '\t';
        trimChars[trimChars.Length - 2] = ' ';
        bool inQuotes = false;
        
        for (int pos = 0; pos < input.Length;)
        {
            char ch = input[pos];
            pos++;
            // A quote flips quoted mode unless it closes a quote and follows a backslash; a quote
            // as the last character never flips it.
            if (ch == quote && pos != input.Length)
            {
                current.Append(ch);
                if (!inQuotes || pos <= 2 || input[pos - 2] != '\\')
                    inQuotes = !inQuotes;
            }
            else if (!inQuotes && ArrayUtils.Contains<char>(separators, ch) || pos == input.Length)
            {
                // The last character always ends the final piece, even inside quotes, and is kept
                // unless it is a separator; for example a;"b;c";d gives a, "b;c" and d.
                if (!ArrayUtils.Contains<char>(separators, ch))
                    current.Append(ch);

                string part = current.ToString().Trim(trimChars);
                // With the default RemoveEmptyEntries, empty pieces such as the one between ;; are
                // dropped.
                if (part.Length > 0 || options != StringSplitOptions.RemoveEmptyEntries)
                    parts.Add(part);
                current.Length = 0;
            }
            else
                current.Append(ch);
        }

        if (current.Length > 0)
        {
            string rest = current.ToString().Trim(trimChars);
            if (rest.Length > 0 || options != StringSplitOptions.RemoveEmptyEntries)
                parts.Add(rest);
        }

        return parts.ToArray();
    }

    public static string[] SplitQuotedByChar(string input, char separator, char quote = '"', StringSplitOptions options = StringSplitOptions.RemoveEmptyEntries)
    {
        return SplitQuoted(input, new char[] { separator }, quote, options);
    }
}
