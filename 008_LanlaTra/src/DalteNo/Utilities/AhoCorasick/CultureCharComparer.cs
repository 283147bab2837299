/*
 * Compares single characters through a culture-aware StringComparer by turning each char into a
 * one-character string, with optional case-insensitivity.
 */
using System;

namespace DalteNo.Utilities.AhoCorasick
{
    class CultureCharComparer : CharComparer
    {
        private readonly System.StringComparer _stringComparer;

        public CultureCharComparer(System.Globalization.CultureInfo cultureInfo, bool ignoreCase = false)
        {
            _stringComparer = System.StringComparer.Create(cultureInfo, ignoreCase);
        }
        public override bool Equals(char x, char y)
        {
            return _stringComparer.Equals(x.ToString(), y.ToString());
        }

        public override int GetHashCode(char obj)
        {
            // Hashes through the same comparer so that characters it treats as equal get equal
            // hashes.
            return _stringComparer.GetHashCode(obj.ToString());
        }
    }
}
