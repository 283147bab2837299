/*
 * Treats two body inputs as equal when their Value strings match, ignoring type, name and path, so
 * a set keeps one input per value.
 */
using System.Collections.Generic;

namespace LanlaTra.Product.Shared.BodyParsing
{
    internal class DistinctBodyInputsComparer : IEqualityComparer<BodyParsingInput>
    {
        public bool Equals(BodyParsingInput? x, BodyParsingInput? y)
        {
            if (x is null && y is null)
            {
                return true;
            }

            if (x is null || y is null)
            {
                return false;
            }

            return x.Value == y.Value;
        }

        public int GetHashCode(BodyParsingInput obj)
        {
            string? val = obj.Value;
            if (val is null)
            {
                // A null Value hashes to 0, matching Equals treating two null values as equal.
                return 0;
            }

            return val.GetHashCode();
        }
    }
}
