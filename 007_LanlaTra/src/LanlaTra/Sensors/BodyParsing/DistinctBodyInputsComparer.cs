/*
 * Treats two body inputs as equal when both are null or their Value strings match, so duplicates
 * by value collapse.
 */
using System.Collections.Generic;

namespace LanlaTra.Sensors.BodyParsing
{
    internal class DistinctBodyInputsComparer : IEqualityComparer<BodyParsingInput>
    {
        public bool Equals(BodyParsingInput x, BodyParsingInput y)
        {
            if ((x == null) ^ (y == null)) return false;

            if ((x == null) || (y == null)) return true;

            return x.Value == y.Value;
        }

        public int GetHashCode(BodyParsingInput obj)
        {
            // A null input or a null Value hashes to 0, which agrees with Equals.
            return obj?.Value?.GetHashCode() ?? 0;
        }
    }
}
