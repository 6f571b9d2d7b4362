using System;
using System.Linq;
using System.Collections.Generic;

internal partial class PublicSuffixMatcher
{    
    private static Dictionary<string, int> publicSuffixes;

    public static bool HasKnownLeafName(string domain)
    {
        int dot = domain.LastIndexOf('.');
        // A single separator at position 0 does not count as having a leaf name.
        if (dot == -1 || dot == 0)
            return false;
        return publicSuffixes.ContainsKey(domain.Substring(dot + 1));
    }


	public static bool IsKnownQualifiedName(string domain)
	{
		string[] labels = domain.Split(StringTable.bfd(16059).ToCharArray());
		int labelCount = labels.Length;
		bool anyKnown=false;
		int i;
		for (i = labels.Length - 1; i > 0; i--)
		{
			if (!publicSuffixes.ContainsKey(string.Join(StringTable.bfd(16059), labels,i,labels.Length-i)))
				break;
			anyKnown = true;
			labelCount--;
		}
		// labelCount reaches 1 only when every suffix from the second segment on is known.
		if (labelCount == 1)
			return true;
		return !anyKnown;
	}

	public static string TrimKnownSuffix(string domain)
	{
		string[] labels = domain.Split(StringTable.bfd(16042).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
		int labelCount = labels.Length;
		bool anyKnown = false;
		int i;
		for (i = labels.Length - 1; i > 0; i--)
		{
			if (!publicSuffixes.ContainsKey(string.Join(StringTable.bfd(16042), labels, i, labels.Length - i)))
				break;
			anyKnown = true;
			labelCount--;
		}
		if(!anyKnown)
            return domain;
		// Keeps the known suffix plus one segment before it. For segments a, b, c, d where "d" and
		// "c.d" are known, labelCount ends at 2, so the result is "b.c.d".
		return string.Join(StringTable.bfd(16042), labels, labelCount - 1, labels.Length - labelCount + 1);
	}
}
