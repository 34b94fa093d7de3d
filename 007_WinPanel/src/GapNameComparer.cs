using System;
using System.Globalization;

namespace WinPanel
{
	// Streams all the leading digits of the argument strings
	// and causes those numbers to be compared as numbers, not as ASCII sequences.
	public static class GapNameComparer
	{
		// Get "leading digits" of a string as another string
		private static string LeadingDigits(string s)
		{
			int n;
			for (n = 0; n < s.Length; n ++)
			{
				if (!char.IsDigit(s[n])) break;
			}
			return s.Substring(0, n);
		}

		// When numbers are involved compare them as whole numbers, not character by character
		// For instance, "2BA" should come before "100BA" even though '2' > '1'
		public static int Compare(string s1, string s2)
		{
			// Null and empty count as equal to each other and sort before any non-empty string.
			if (string.IsNullOrEmpty(s1)) return string.IsNullOrEmpty(s2) ? 0 : -1; //Might as well group all the null ones at the top
			if (string.IsNullOrEmpty(s2)) return 1;
			for (int n = 0; n < s1.Length && n < s2.Length; n++)
			{
				if (char.IsDigit(s1[n]) && char.IsDigit(s2[n]))
				{
					string d1 = LeadingDigits(s1.Substring(n));
					string d2 = LeadingDigits(s2.Substring(n));
					if (d1 != d2)
					{
						// Runs too long for int throw OverflowException here.
						int dn1 = int.Parse(d1, CultureInfo.InvariantCulture);
						int dn2 = int.Parse(d2, CultureInfo.InvariantCulture);
						int c = dn1.CompareTo(dn2);
						if (c != 0) return c;
						// Same value but different text, e.g. "02" against "2", is decided by
						// culture comparison of the digit runs.
						return string.Compare(d1, d2, StringComparison.CurrentCulture);
					}
					n += d1.Length;
					// One string ended inside the shared run, e.g. "10" against "10a"; the
					// whole-string comparison below decides.
					if (n >= s1.Length || n >= s2.Length) break;
				}
				if (s1[n] != s2[n]) return s1[n].CompareTo(s2[n]);
			}
			return string.Compare(s1,s2, StringComparison.CurrentCulture);
		}
	}
}
