/*
 * Compares chars by UTF-16 code unit, optionally upper-casing both with ToUpperInvariant first.
 */
using System;

namespace DalteNo.Utilities.AhoCorasick
{
    class OrdinalCharComparer : CharComparer
    {
        private readonly bool _ignoreCase;

        public OrdinalCharComparer(bool ignoreCase = false)
        {
            _ignoreCase = ignoreCase;
        }

        public override bool Equals(char x, char y)
        {
            return _ignoreCase
                ? char.ToUpperInvariant(x).Equals(char.ToUpperInvariant(y))
                : x.Equals(y);
        }

        /// <summary>
        /// Hashes the value that Equals compares. For example, when ignoring case, both 'a' and 'A'
        /// hash to 65.
        /// </summary>
        public override int GetHashCode(char obj)
        {
            return _ignoreCase
                ? char.ToUpperInvariant(obj)
                : obj;
        }
    }
}
