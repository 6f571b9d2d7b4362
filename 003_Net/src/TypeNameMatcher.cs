using System;
using System.Linq;
using System.Collections.Generic;

internal partial class TypeNameMatcher
{    
    private static Dictionary<string, int> knownNames;

    public static bool HasKnownLeafName(string a)
    {
        int c = a.LastIndexOf('.');
        // A single separator at position 0 does not count as having a leaf name.
        if (c == -1 || c == 0)
            return false;
        return knownNames.ContainsKey(a.Substring(c + 1));
    }


	public static bool IsKnownQualifiedName(string a)
	{
		string[] array = a.Split(StringTable.bfd(16059).ToCharArray());
		int num = array.Length;
		bool flag=false;
		int i;
		for (i = array.Length - 1; i > 0; i--)
		{
			if (!knownNames.ContainsKey(string.Join(StringTable.bfd(16059), array,i,array.Length-i)))
				break;
			flag = true;
			num--;
		}
		// num reaches 1 only when every suffix from the second segment on is known.
		if (num == 1)
			return true;
		return !flag;
	}

	public static string TrimKnownSuffix(string a)
	{
		string[] array = a.Split(StringTable.bfd(16042).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
		int num = array.Length;
		bool flag = false;
		int i;
		for (i = array.Length - 1; i > 0; i--)
		{
			if (!knownNames.ContainsKey(string.Join(StringTable.bfd(16042), array, i, array.Length - i)))
				break;
			flag = true;
			num--;
		}
		if(!flag)
            return a;
		// Keeps the known suffix plus one segment before it. For segments a, b, c, d where "d" and
		// "c.d" are known, num ends at 2, so the result is "b.c.d".
		return string.Join(StringTable.bfd(16042), array, num - 1, array.Length - num + 1);
	}
}
