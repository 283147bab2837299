/*
 * Compares two lists element by element, treating a null list and an empty list as equal.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalteNo.Utilities
{
    public static class CollectionUtil
    {
        public static bool IsSameList<T>(this IList<T> first, IList<T> second)
        {
            if (first == null && second == null) return true;
            if (first == null && second.Count > 0) return false;
            if (second == null && first.Count > 0) return false;
            // This is reached only when one side is null and the other is empty, so the two count
            // as equal.
            if (first == null || second == null) return true;

            if (first.Count == 0 && second.Count == 0)
                return true;

            return first.SequenceEqual(second);
        }
    }
}
