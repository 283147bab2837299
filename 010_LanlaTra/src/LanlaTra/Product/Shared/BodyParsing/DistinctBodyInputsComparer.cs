using System.Collections.Generic;

namespace LanlaTra.Product.Shared.BodyParsing
{
    /// <summary>
    ///     This is a comparer used to distinguish between different user inputs by their values.
    /// </summary>
    internal class DistinctBodyInputsComparer : IEqualityComparer<BodyParsingInput>
    {
        /// <summary>
        /// Two inputs match only on Value, so entries with different names or paths but the same
        /// text are treated as duplicates.
        /// </summary>
        public bool Equals(BodyParsingInput x, BodyParsingInput y)
        {
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.Value == y.Value;
        }

        public int GetHashCode(BodyParsingInput obj)
        {
            // A null Value hashes to 0, which stays consistent with Equals because two null values
            // compare equal.
            if (obj.Value == null) return 0;
            return obj.Value.GetHashCode();
        }
    }
}
