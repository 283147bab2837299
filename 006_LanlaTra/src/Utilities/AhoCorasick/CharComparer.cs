using System.Collections.Generic;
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
    public abstract class CharComparer : EqualityComparer<char>
    {

        public static CharComparer OrdinalIgnoreCase
        {
            get { return _ordinalIgnoreCase; }
        }

        public static CharComparer Ordinal
        {
            get { return _ordinal; }
        }

        public static CharComparer InvariantCultureIgnoreCase
        {
            get { return _invariantCultureIgnoreCase; }
        }

        public static CharComparer InvariantCulture
        {
            get { return _invariantCulture; }
        }

        public static CharComparer CurrentCulture
        {
            // Reads the culture at the moment of the call, so later culture changes do not affect
            // an already-built trie.
            get { return new CultureCharComparer(CultureInfo.CurrentCulture); }
        }

        public static CharComparer CurrentCultureIgnoreCase
        {
            get { return new CultureCharComparer(CultureInfo.CurrentCulture, true); }
        }

        public static CharComparer Create(CultureInfo cultureInfo, bool ignoreCase)
        {
            return new CultureCharComparer(cultureInfo, ignoreCase);
        }

        private static readonly CharComparer _ordinalIgnoreCase = new OrdinalCharComparer(true);
        private static readonly CharComparer _ordinal = new OrdinalCharComparer();
        private static readonly CharComparer _invariantCultureIgnoreCase = new CultureCharComparer(CultureInfo.InvariantCulture, true);
        private static readonly CharComparer _invariantCulture = new CultureCharComparer(CultureInfo.InvariantCulture);

    }
}
