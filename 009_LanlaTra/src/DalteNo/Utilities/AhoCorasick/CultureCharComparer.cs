/*
 * Compares single chars by turning each into a one-character string and using a culture-aware
 * StringComparer. Case folding therefore follows the given culture's rules.
 */
using System;
using System.Globalization;

namespace DalteNo.Utilities.AhoCorasick
{
    class CultureCharComparer : CharComparer
    {
        private readonly StringComparer _comparer;

        public CultureCharComparer(CultureInfo culture, bool ignoreCase = false)
            : base()
        {
            _comparer = StringComparer.Create(culture, ignoreCase);
        }

        public override bool Equals(char x, char y)
        {
            return _comparer.Equals(x.ToString(), y.ToString());
        }

        /// <summary>
        /// Hashes through the same comparer, so chars it treats as equal get equal hashes, which
        /// Dictionary lookups rely on.
        /// </summary>
        public override int GetHashCode(char obj)
        {
            return _comparer.GetHashCode(obj.ToString());
        }
    }
}
