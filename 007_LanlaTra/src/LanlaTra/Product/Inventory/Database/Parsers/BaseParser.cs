using System.Data.Common;
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    /// <summary>
    /// Abstract base parser with common property
    /// </summary>
    public abstract class BaseParser : IConnectionStringParser
    {
        /// <summary>
        /// Parses connection string and returns a result.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="mapping"></param>
        /// <returns></returns>
        public abstract ParseResult Parse(string connectionString, IConnectionStringPropertyMapping mapping);

        /// <summary>
        /// Gets a value from a builder based on list of keys that should be
        /// checked sequentially until one is found.
        /// </summary>
        /// <param name="csStringBuilder"></param>
        /// <param name="keys"></param>
        /// <returns></returns>
        protected string GetValue(DbConnectionStringBuilder csStringBuilder, string[] keys)
        {
            // A mapping with no keys for a field yields null for that field.
            if (keys == null)
            {
                return null;
            }

            // these props should be ordered, and we want the first value returned that is for one of the mappings
            for (var i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                object value;

                // Keys are tried in array order; a key that is present but null is skipped in
                // favour of the next.
                if (csStringBuilder.TryGetValue(key, out value))
                {
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
            }

            return null;
        }
    }
}
