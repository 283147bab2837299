/*
 * Reads a comma-separated Redis connection string. Segments without '=' are treated as endpoints
 * that give the host and port. A serviceName key rejects the whole string, and other key=value
 * options are skipped. For example, "cache:6380,password=x" gives Host "cache", Port "6380",
 * Protocol "http".
 */
using System;
using LanlaTra.Product.Inventory.Database.Parsers.Mappings;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    /// <summary>
    /// Parses Redis connection strings.  The Host field is parsed to retrieve
    /// other values like Port and Protocol based on documented patterns.
    /// </summary>
    public class RedisParser : IConnectionStringParser
    {

        /// <summary>
        /// Parses a given connection string.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="mapping"></param>
        /// <returns></returns>
        public ParseResult Parse(string connectionString, IConnectionStringPropertyMapping mapping)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return new ParseResult { Success = false };
            }

            // Success stays false unless at least one endpoint segment is seen.
            var parseResult = new ParseResult { Success = false };

            var lstSplitKeys = connectionString.Split(',');
            string strKeyEach;

            for (var i = 0; i < lstSplitKeys.Length; i++)
            {
                strKeyEach = lstSplitKeys[i];

                // Each endpoint overwrites the previous one, so the last one wins. For example,
                // "a:6380,b" ends with Host "b" and Port "6379".
                if (strKeyEach.IndexOf('=') == -1)
                {
                    // The test is greater than zero, so a segment like ":6380" falls to the else
                    // branch and becomes the host whole, with port 6379.
                    if (strKeyEach.IndexOf(':') > 0)
                    {
                        parseResult.Host = strKeyEach.Substring(0, strKeyEach.IndexOf(':'));
                        parseResult.Port = strKeyEach.Substring(strKeyEach.IndexOf(':') + 1);
                    }
                    else
                    {
                        parseResult.Host = strKeyEach;
                        parseResult.Port = "6379";
                    }

                    parseResult.Protocol = "http";
                    parseResult.Success = true;

                    continue;
                }

                // The key match is exact and case-sensitive. A serviceName option fails the parse
                // even after an endpoint was found.
                if (strKeyEach.Substring(0, strKeyEach.IndexOf('=')) == "serviceName")
                {
                    return new ParseResult() { Success = false };
                }
            }

            return parseResult;
        }
    }
}
