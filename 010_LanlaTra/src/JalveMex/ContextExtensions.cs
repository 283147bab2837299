/*
 * Sets a header to one value, overwriting any existing entry for the key rather than letting Add
 * throw on duplicates.
 */
using Microsoft.AspNetCore.Http;

namespace JalveMex
{
    public static class ContextExtensions
    {
        public static void SetHeader(this IHeaderDictionary headers, string key, string value)
        {
            if (headers.ContainsKey(key))
            {
                headers[key] = value;
            }
            else
            {
                headers.Add(key, value);
            }
        }
    }
}
