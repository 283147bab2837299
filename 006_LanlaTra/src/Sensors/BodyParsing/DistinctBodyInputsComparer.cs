/*
 * Treats body-parsing inputs as equal when their Value compares equal with ==, so distinct
 * filtering keeps one input per value; two null inputs are equal.
 */
using System.Collections.Generic;

namespace LanlaTra.Sensors.BodyParsing
{
    class DistinctBodyInputsComparer : IEqualityComparer<BodyParsingInput>
    {
        public bool Equals(BodyParsingInput x, BodyParsingInput y)
        {
            return (x == null && y == null) || (x != null && y != null && x.Value == y.Value);
        }

        public int GetHashCode(BodyParsingInput obj)
        {
            return obj.Value.GetHashCode();
        }
    }
}
