using System;

internal class StringUtils {
    /// <summary>
    /// tests a string to determine if it is white space.
    /// </summary>
    /// <param name="str">string to check</param>
    /// <returns>True if string is null, empty or only spaces and tabs.</returns>
    public static Boolean IsNullOrBlank(String str) {
        // Checks only spaces and tabs; other whitespace such as newlines counts as content.
        if (str == null) return true;
        if (str.Length == 0) return true;
        for (int i = 0; i < str.Length; i++) {
            if (str[i] != ' ' && str[i] != '\t')
                return false;
        }
        return true;
    }
}
