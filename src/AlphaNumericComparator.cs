using System;
using System.Collections.Generic;

namespace Finch
{
    /// <summary>
    /// Natural order of the items' text: runs of digits compare by their number, so "Level 2"
    /// comes before "Level 10"; other text compares ignoring case. Nulls come first.
    /// </summary>
    public class AlphaNumericComparator<T> : IComparer<T>
    {
        public int Compare(T x, T y)
        {
            string a = x?.ToString(), b = y?.ToString();
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                int result;
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    string na = TakeRun(a, ref i, true).TrimStart('0'), nb = TakeRun(b, ref j, true).TrimStart('0');
                    // The longer number (without leading zeros) is the larger one.
                    result = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                }
                else
                {
                    result = string.Compare(TakeRun(a, ref i, false), TakeRun(b, ref j, false), StringComparison.OrdinalIgnoreCase);
                }
                if (result != 0) return result;
            }
            // Equal runs: the shorter text first, then plain ordinal order so that only equal
            // texts compare equal.
            int rest = (a.Length - i).CompareTo(b.Length - j);
            return rest != 0 ? rest : string.CompareOrdinal(a, b);
        }

        private static string TakeRun(string s, ref int index, bool digits)
        {
            int start = index;
            while (index < s.Length && char.IsDigit(s[index]) == digits) index++;
            return s.Substring(start, index - start);
        }
    }
}
