using System;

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
    internal class OrdinalCharComparer : CharComparer
    {

        private readonly bool _ignoreCase;

        public OrdinalCharComparer(bool ignoreCase = false)
        {
            _ignoreCase = ignoreCase;
        }

        public override bool Equals(char x, char y)
        {
            // Upper-case invariant folding keeps Equals and GetHashCode consistent.
            return _ignoreCase
                ? char.ToUpperInvariant(x).Equals(char.ToUpperInvariant(y))
                : x.Equals(y);
        }

        public override int GetHashCode(char obj)
        {
            // The folded char widens to int, so 'a' and 'A' share a hash.
            return _ignoreCase ? char.ToUpperInvariant(obj) : obj;
        }

    }
}
