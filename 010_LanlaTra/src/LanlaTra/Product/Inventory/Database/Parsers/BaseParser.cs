/*
 * Base class for connection-string parsers. It supplies a helper that reads the first usable value
 * from a list of alternative keyword names.
 */
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;
using System.Data.Common;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    public abstract class BaseParser : IConnectionStringParser
    {
        /// <summary>
        /// Parses the connection string using the given property mapping.
        /// </summary>
        public abstract ParseResult Parse(string connectionString, IConnectionStringPropertyMapping mapping);


        /// <summary>
        /// Keys are tried in array order, and the first key that is present with a non-null value
        /// wins. For example, with keys {"Server", "Data Source"} and only "Data Source=host1" set,
        /// the result is "host1". A null array or no match gives null.
        /// </summary>
        protected string GetValue(DbConnectionStringBuilder csStringBuilder, string[] keys)
        {
            if (keys == null)
            {
                return null;
            }

            for (var i = 0; i < keys.Length; i++)
            {
                var key = keys[i];

                if (csStringBuilder.TryGetValue(key, out object value))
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
