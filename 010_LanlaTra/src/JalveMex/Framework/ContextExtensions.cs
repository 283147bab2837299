/*
 * Sets a header on the dictionary, replacing the value of an existing key or adding a new entry.
 */
using Microsoft.AspNetCore.Http;

namespace JalveMex.Framework
{
    public static class ContextExtensions
    {
        public static void SetHeader(
            this IHeaderDictionary headers,
            string key,
            string value)
        {
            if (headers.ContainsKey(key))
            {
                headers[key] = value;
                return;
            }

            headers.Add(key, value);
        }
    }
}
