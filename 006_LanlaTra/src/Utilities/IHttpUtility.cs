/*
 * Parses cookie headers and query strings into name/value pair lists, and URL-encodes or decodes
 * single values.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Utilities
{
    public interface IHttpUtility
    {
        List<NameValuePair> ParseCookieHeader(string cookieHeader);
        List<NameValuePair> ParseQueryString(string queryString);
        string UrlDecode(string encodedValue);
        string UrlEncode(string value);
    }
}
