/*
 * Supplies char equality comparers for the trie's child dictionaries. Ordinal and
 * invariant-culture comparers are cached static instances, while current-culture comparers are
 * built anew on each read. Create builds a culture comparer for any given culture.
 */
using System.Collections.Generic;
using System.Globalization;

namespace DalteNo.Utilities.AhoCorasick
{
    public abstract class CharComparer : EqualityComparer<char>
    {
        /// <summary>
        /// Shared instances are reused on every read. Each holds only readonly state set in its
        /// constructor.
        /// </summary>
        private static readonly CharComparer _ordinalIgnoreCase = new OrdinalCharComparer(true);
        private static readonly CharComparer _ordinal = new OrdinalCharComparer(false);
        private static readonly CharComparer _invariantCultureIgnoreCase = new CultureCharComparer(CultureInfo.InvariantCulture, true);
        private static readonly CharComparer _invariantCulture = new CultureCharComparer(CultureInfo.InvariantCulture, false);

        public static CharComparer OrdinalIgnoreCase
        {
            get
            {
                return _ordinalIgnoreCase;
            }
        }

        public static CharComparer Ordinal
        {
            get
            {
                return _ordinal;
            }
        }

        public static CharComparer InvariantCultureIgnoreCase
        {
            get
            {
                return _invariantCultureIgnoreCase;
            }
        }

        public static CharComparer InvariantCulture
        {
            get
            {
                return _invariantCulture;
            }
        }

        /// <summary>
        /// A new instance is built on each read, so it uses whatever CultureInfo.CurrentCulture is
        /// at that moment rather than the culture at type load.
        /// </summary>
        public static CharComparer CurrentCulture
        {
            get
            {
                return new CultureCharComparer(CultureInfo.CurrentCulture);
            }
        }

        public static CharComparer CurrentCultureIgnoreCase
        {
            get
            {
                return new CultureCharComparer(CultureInfo.CurrentCulture, true);
            }
        }
        
        /// <summary>
        /// Always returns a culture-based comparer. Ordinal matching goes through Ordinal or
        /// OrdinalIgnoreCase instead.
        /// </summary>
        public static CharComparer Create(CultureInfo cultureInfo, bool ignoreCase)
        {
            return new CultureCharComparer(cultureInfo, ignoreCase);
        }
    }
}
