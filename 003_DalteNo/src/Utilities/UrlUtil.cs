/*
 * Turns a request URI into a route template by cutting off the query string, replacing numeric
 * path segments, parenthesised session markers and GUID segments with fixed tokens, then dropping
 * one trailing slash, so URIs that differ only by ids give the same string.
 */
using System.Text.RegularExpressions;

namespace DalteNo.Utilities
{
  public static class UrlUtil
  {
    #region Const

    /// <summary>
    /// The lookahead leaves the next slash unmatched, so back-to-back ids all match: "/a/12/34/b"
    /// becomes "/a/{n}/{n}/b".
    /// </summary>
    private static Regex embeddedNumericIdRegex = new Regex(REST_PATTERN, RegexOptions.Compiled);
    private static Regex numericIdAtEndRegex = new Regex(REST_PATTERN_END, RegexOptions.Compiled);
    private static Regex sidRegex = new Regex(SID_PATTERN, RegexOptions.Compiled);
    private static Regex guidRegex = new Regex(GUID_PATTERN, RegexOptions.Compiled);
    private static Regex guidRegex2 = new Regex(GUID_PATTERN2, RegexOptions.Compiled);

    // /(\d+)(?=/)
    private const string REST_PATTERN = @"/(\d+)(?=/)";
    private const string ID_TOKEN = "/{n}";

    // /(\d+)(\z)
    private const string REST_PATTERN_END = @"/(\d+)(\z)";
    private const string END_ID_TOKEN = "/{n}";

    // (s|S)\([a-z0-9]{24}\)
    private const string SID_PATTERN = @"(s|S)\([a-z0-9]{24}\)";
    private const string SID_TOKEN = "{sid}";

    // /[{(]{0,1}[0-9A-Fa-f]{8}-([0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}[})]{0,1}
    private const string GUID_PATTERN = @"/[{(]{0,1}[0-9A-Fa-f]{8}-([0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}[})]{0,1}";

    // /[0-9A-Fa-f]{32}
    private const string GUID_PATTERN2 = @"/[0-9A-Fa-f]{32}";

    private const string GUID_TOKEN = "/{id}";

    #endregion Const

    #region Public

    public static string NormalizeURI(string uri)
    {
      var normalizedUri = uri;

      if (string.IsNullOrEmpty(uri))
      {
        return uri;
      }

      // Only the first '?' counts.
      if (normalizedUri.Contains("?"))
      {
        normalizedUri = normalizedUri.Substring(0, normalizedUri.IndexOf("?"));
      }

      normalizedUri = embeddedNumericIdRegex.Replace(normalizedUri, ID_TOKEN);
      // Catches a final numeric segment, which has no following slash: "/orders/42" becomes
      // "/orders/{n}".
      normalizedUri = numericIdAtEndRegex.Replace(normalizedUri, END_ID_TOKEN);
      normalizedUri = sidRegex.Replace(normalizedUri, SID_TOKEN);
      normalizedUri = guidRegex.Replace(normalizedUri, GUID_TOKEN);
      // Catches GUIDs written as 32 hex digits without hyphens.
      normalizedUri = guidRegex2.Replace(normalizedUri, GUID_TOKEN);

      // A lone "/" is kept; "/users/" becomes "/users".
      if (normalizedUri.Length > 1 && normalizedUri.EndsWith("/"))
      {
        normalizedUri = normalizedUri.Substring(0, normalizedUri.Length - 1);
      }

      return normalizedUri;
    }
    #endregion Public
  }
}
