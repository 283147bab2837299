using System;
using System.Globalization;

namespace LanlaTra.Utilities.AhoCorasick
{
    /// <summary>
    /// Returns a default char comparer that provides special handling for strings.
    /// Equals and hash-codes will be calculated based on the selected comparison method, and applied to single-char strings.
    /// </summary>
    /// <remarks>
    /// Note that by using culture comparisons, certain cases may occur where two characters will share the same hash-code, and thus sometimes can't differentiate each other.
    /// Example: Scottish Gaelic exhibits this characteristic in some of their conjuncts: "U"+"IO" and "UI"+"O" would have the same hash-code despite different cases and bytes.
    /// </remarks>
    internal class CultureCharComparer : CharComparer
    {

        private readonly StringComparer _stringComparer;

        public CultureCharComparer(CultureInfo cultureInfo, bool ignoreCase = false)
        {
            _stringComparer = StringComparer.Create(cultureInfo, ignoreCase);
        }

        public override bool Equals(char x, char y)
        {
            // Each char is compared as a one-character string, so culture rules apply.
            return _stringComparer.Equals(x.ToString(), y.ToString());
        }

        public override int GetHashCode(char obj)
        {
            // Hashing must use the same comparer as Equals, or dictionary lookups would fail.
            return _stringComparer.GetHashCode(obj.ToString());
        }

    }
}
