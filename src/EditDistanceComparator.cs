/*
 * Ranks items by how close a string taken from each item is to a reference string, for ordering
 * search results. Both sides are lowercased before comparing. Null items sort last. Items at equal
 * distance fall back to ordinal order, and each distance comes from a full Levenshtein table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finch
{
    // Simple naive Levenshtein distance comparator for searching
    public class EditDistanceComparator<T> : IComparer<T>
    {
        private readonly string referenceString;
        private readonly Func<T, string> stringSelector;

        public EditDistanceComparator(string referenceString, Func<T, string> stringSelector)
        {
            // The reference is lowercased once here, so Compare only lowercases the item strings.
            // A null reference becomes empty, which makes each item's distance equal to its own
            // string length.
            this.referenceString = referenceString?.ToLower() ?? string.Empty;
            this.stringSelector = stringSelector ?? throw new ArgumentNullException(nameof(stringSelector));
        }

        public int Compare(T x, T y)
        {
            // Null items sort after every non-null item, and two nulls count as equal.
            if (x == null && y == null)
                return 0;
            if (x == null)
                return 1;
            if (y == null)
                return -1;

            string xStr = stringSelector(x)?.ToLower() ?? string.Empty;
            string yStr = stringSelector(y)?.ToLower() ?? string.Empty;

            int xDist = CalculateLevenshteinDistance(referenceString, xStr);
            int yDist = CalculateLevenshteinDistance(referenceString, yStr);

            int distCompare = xDist.CompareTo(yDist);

            // Equal distances are broken by ordinal comparison of the lowercased strings, so the
            // order is deterministic. For example, with reference "cat", both "bat" and "hat" are
            // at distance 1, and "bat" comes first.
            if (distCompare != 0)
                return distCompare;

            return string.Compare(xStr, yStr, StringComparison.Ordinal);
        }

        // Helper method to calculate Levenshtein distance
        public static int CalculateLevenshteinDistance(string source, string target)
        {
            if (string.IsNullOrEmpty(source))
            {
                return string.IsNullOrEmpty(target) ? 0 : target.Length;
            }

            if (string.IsNullOrEmpty(target))
            {
                return source.Length;
            }

            int sourceLength = source.Length;
            int targetLength = target.Length;
            var distance = new int[sourceLength + 1, targetLength + 1];

            // Row 0 and column 0 hold the cost of building a prefix from nothing, so distance[i,0]
            // is i and distance[0,j] is j.
            for (int i = 0; i <= sourceLength; distance[i, 0] = i++) { }
            for (int j = 0; j <= targetLength; distance[0, j] = j++) { }

            for (int i = 1; i <= sourceLength; i++)
            {
                for (int j = 1; j <= targetLength; j++)
                {
                    // Each cell takes the cheapest of a deletion, an insertion, or a substitution
                    // that is free when the characters match. "kitten" to "sitting" ends at 3.
                    int cost = (target[j - 1] == source[i - 1]) ? 0 : 1;
                    distance[i, j] = Math.Min(
                        Math.Min(
                            distance[i - 1, j] + 1,
                            distance[i, j - 1] + 1),
                        distance[i - 1, j - 1] + cost
                    );
                }
            }

            return distance[sourceLength, targetLength];
        }
    }
}
