/*
 * Compares characters by code value, optionally ignoring case by mapping both to invariant upper
 * case first.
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
            return _ignoreCase ? char.ToUpperInvariant(x).Equals(char.ToUpperInvariant(y)) : x.Equals(y);
        }

        public override int GetHashCode(char obj)
        {
            // Hashes the upper-cased char so that 'a' and 'A' collide when case is ignored.
            return _ignoreCase ? char.ToUpperInvariant(obj) : obj;
        }
    }
}
