/*
 * Reads a comma-separated Redis endpoint list directly and ignores the mapping. Entries containing
 * '=' are options and are skipped, except "serviceName", which makes the whole parse unsuccessful.
 * Each endpoint overwrites the host and port, so "r1:6380,r2,ssl=true" reports host "r2" with the
 * default port "6379" and protocol "http".
 */
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    public class RedisParser : IConnectionStringParser
    {
        public ParseResult Parse(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return new ParseResult
                {
                    Success = false
                };
            }

            var result = new ParseResult
            {
                Success = false
            };

            var nodes = connectionString.Split(',');
            for (var i = 0; i < nodes.Length; i++)
            {
                var node = nodes[i];
                var equalsIndex = node.IndexOf('=');
                if (equalsIndex != -1)
                {
                    // The text before '=' must match exactly and case-sensitively, so "
                    // serviceName" after a comma and space is skipped like any other option.
                    if (node.Substring(0, equalsIndex) == "serviceName")
                    {
                        return new ParseResult
                        {
                            Success = false
                        };
                    }

                    continue;
                }

                var separatorIndex = node.IndexOf(':');
                // In ":6380" the ':' is at index 0, so the whole entry is taken as the host, with
                // port "6379".
                if (separatorIndex > 0)
                {
                    result.Host = node.Substring(0, separatorIndex);
                    result.Port = node.Substring(separatorIndex + 1);
                }
                else
                {
                    result.Host = node;
                    result.Port = "6379";
                }

                result.Protocol = "http";
                result.Success = true;
            }

            // The result stays unsuccessful when every entry was an option.
            return result;
        }
    }
}
