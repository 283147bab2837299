using System;
using System.Collections.Generic;
using System.Globalization;

namespace DalteNo.Utilities.AhoCorasick
{
    /// <summary>Compare the equality of two characters.</summary>
    public abstract class CharComparer : EqualityComparer<char>
    {
        #region Fields
        /// <summary>
        /// Shared instances are built once and reused, since these comparers hold no per-call
        /// state.
        /// </summary>
        static readonly CharComparer _ordinalIgnoreCase = new OrdinalCharComparer(ignoreCase: true);
        static readonly CharComparer _ordinal = new OrdinalCharComparer(ignoreCase: false);
        static readonly CharComparer _invariantCultureIgnoreCase = new CultureCharComparer(CultureInfo.InvariantCulture, ignoreCase: true);
        static readonly CharComparer _invariantCulture = new CultureCharComparer(CultureInfo.InvariantCulture, ignoreCase: false);
        #endregion

        /// <summary>Gets a case-insensitive char comparer.</summary>
        public static CharComparer OrdinalIgnoreCase { get { return _ordinalIgnoreCase; } }
        /// <summary>Gets a char comparer that compares the two values using ordinal (binary) sort order.</summary>
        public static CharComparer Ordinal { get { return _ordinal; } }
        /// <summary>Gets a case-insensitive char comparer that uses the invariant culture.</summary>
        public static CharComparer InvariantCultureIgnoreCase { get { return _invariantCultureIgnoreCase; } }
        /// <summary>Gets a char comparer that uses the invariant culture.</summary>
        public static CharComparer InvariantCulture { get { return _invariantCulture; } }
        /// <summary>Gets a char comparer that uses the current culture.</summary>
        public static CharComparer CurrentCulture { get { return new CultureCharComparer(CultureInfo.CurrentCulture, ignoreCase: false); } }
        /// <summary>Gets a case-insensitive char comparer that uses the current culture.</summary>
        public static CharComparer CurrentCultureIgnoreCase { get { return new CultureCharComparer(CultureInfo.CurrentCulture, ignoreCase: true); } }
        /// <summary>
        /// Always culture-aware; for ordinal comparison use Ordinal or OrdinalIgnoreCase instead.
        /// </summary>
        public static CharComparer Create(CultureInfo cultureInfo, bool ignoreCase)
        {
            return new CultureCharComparer(cultureInfo, ignoreCase);
        }
        protected CharComparer() { }
    }
    internal class CultureCharComparer : CharComparer
    {
        readonly StringComparer _stringComparer;
        public CultureCharComparer(CultureInfo cultureInfo, bool ignoreCase = false)
        {
            _stringComparer = StringComparer.Create(cultureInfo, ignoreCase);
        }
        public override bool Equals(char x, char y)
        {
            // Each char is compared as a one-character string, so culture rules apply per
            // character and a pair that only matches across two chars cannot be equal here.
            return _stringComparer.Equals(x.ToString(), y.ToString());
        }
        public override int GetHashCode(char obj)
        {
            // Hashing goes through the same string comparer so that chars it calls equal get equal
            // hash codes, as Dictionary requires.
            return _stringComparer.GetHashCode(obj.ToString());
        }
    }
    internal class OrdinalCharComparer : CharComparer
    {
        readonly bool _ignoreCase;
        public OrdinalCharComparer(bool ignoreCase = false)
        {
            _ignoreCase = ignoreCase;
        }
        public override bool Equals(char x, char y)
        {
            if (_ignoreCase)
            {
                // Both sides are upper-cased with invariant rules, so for example 'a' and 'A'
                // match whatever the current culture is.
                return Char.ToUpperInvariant(x).Equals(Char.ToUpperInvariant(y));
            }
            return x.Equals(y);
        }
        public override int GetHashCode(char obj)
        {
            if (_ignoreCase)
            {
                // Must fold case the same way Equals does, or equal keys would land in different
                // dictionary buckets.
                return Char.ToUpperInvariant(obj);
            }
            return obj;
        }
    }
}
