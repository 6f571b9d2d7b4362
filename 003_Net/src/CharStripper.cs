using System;
using System.Linq;
using System.Text;

internal class CharStripper
{
    /// <summary>
    /// Removes every space and tab; null comes back as null.
    /// </summary>
    static public string StripChars(string value)
    {
        if (value != null)
        {
            // Remove all spaces and tabs
            int leftPos = value.IndexOfAny(" 	".ToCharArray());
            if (leftPos != -1)
            {
                StringBuilder retVal = new StringBuilder();
                for (int i = 0; i < value.Length; i++)
                {
                    char c = value[i];
                    if (" 	".IndexOf(c) != -1)
                    {
                        continue;
                    }

                    retVal.Append(c);
                }

                return retVal.ToString();
            }

            return value;
        }

        return value;
    }
}
