using System;
using System.Globalization;

namespace WinPanel
{
    // ReSharper disable InconsistentNaming

    /// <summary>
    /// Provides a utility to sort GAP names, which are essentially strings, but which
    /// must be sorted numerically. May be used in .NET List.Sort.
    /// </summary>
    public static class GapNameComparer
    {
        // find the leading (left aligned) string of consecutive digits in 's'
        private static string LeadingDigits(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                if (!char.IsDigit(s[i]))
                    break;
                ++i;
            }
            return s.Substring(0, i);
        }

        /// <summary>
        /// Compares two strings, comparing runs of digits found at the same
        /// position by their numeric value.
        /// </summary>
        /// <param name="s1">The first string to compare.</param>
        /// <param name="s2">The second string to compare.</param>
        /// <returns>
        /// A signed number indicating the relative values of s1 and s2.
        /// if s1 is equal to s2, zero is returned.
        /// if s1 is less than s2, a negative integer is returned.
        /// if s1 is greater than s2, a positive integer is returned.
        /// </returns>
        public static int Compare(string s1, string s2)
        {
            // Null and empty count as equal and sort before any other string.
            if (string.IsNullOrEmpty(s1))
                return string.IsNullOrEmpty(s2) ? 0 : -1;
            if (string.IsNullOrEmpty(s2))
                return 1;
            int i = 0;
            while (i < s1.Length && i < s2.Length)
            {
                if (char.IsDigit(s1[i]) && char.IsDigit(s2[i]))
                {
                    // Both strings have a digit here, so whole digit runs are compared by value:
                    // "a9" sorts before "a10".
                    var digits1 = LeadingDigits(s1.Substring(i, s1.Length - i));
                    var digits2 = LeadingDigits(s2.Substring(i, s2.Length - i));
                    if (digits1 != digits2)
                    {
                        // int.Parse throws OverflowException for a run above int.MaxValue.
                        var value1 = int.Parse(digits1, CultureInfo.InvariantCulture);
                        var valComp = value1.CompareTo(int.Parse(digits2, CultureInfo.InvariantCulture));
                        if (valComp != 0)
                            return valComp;
                        // Equal values with different text, e.g. "07" and "7", are ordered by
                        // culture comparison so the result is nonzero.
                        return string.Compare(digits1, digits2, StringComparison.CurrentCulture);
                    }
                    i += digits1.Length;
                    if (i >= s1.Length || i >= s2.Length)
                        break;
                }
                if (s1[i] != s2[i])
                    return s1[i].CompareTo(s2[i]);
                ++i;
            }
            // Reached when one string runs out; the culture comparison of the whole strings
            // decides.
            return string.Compare(s1, s2, StringComparison.CurrentCulture);
        }
    }

    // ReSharper restore InconsistentNaming
}
