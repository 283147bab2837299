using System.Collections.Generic;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// URL and cookie helpers.
    /// </summary>
    public interface IHttpUtility
    {
        /// <summary>
        /// Parse cookie into collection of <see cref="ParsedNameValue"/> which is key and value.
        /// </summary>
        IReadOnlyList<ParsedNameValue> ParseCookieHeader(string cookieHeader);

        /// <summary>
        /// Parse querystring into collection of <see cref="ParsedNameValue"/> which is key and value.
        /// </summary>
        IReadOnlyList<ParsedNameValue> ParseQueryString(string queryString);

        /// <summary>
        /// Decodes URL-encoded text.
        /// </summary>
        string UrlDecode(string encodedValue);

        /// <summary>
        /// URL-encodes text.
        /// </summary>
        string UrlEncode(string value);
    }
}
