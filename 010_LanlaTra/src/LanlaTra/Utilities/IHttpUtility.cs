/*
 * URL encoding and decoding, plus parsing of cookie headers and query strings into name-value
 * lists.
 */
using System.Collections.Generic;

namespace LanlaTra.Utilities
{
    public interface IHttpUtility
    {
        string UrlDecode(string encodedValue);
        string UrlEncode(string value);
        IReadOnlyList<ParsedNameValue> ParseCookieHeader(string cookieHeader);
        IReadOnlyList<ParsedNameValue> ParseQueryString(string queryString);
    }
}
