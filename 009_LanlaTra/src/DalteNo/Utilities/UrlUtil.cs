/*
 * Turns a URL into a route template. The query string is dropped, numeric segments become {n},
 * session tokens become {sid}, and GUIDs and 32-digit hex ids become {id}. At most one trailing
 * slash is then removed. The numeric passes run first, so an all-digit 32-character segment ends
 * as {n}, not {id}. For example, "/api/users/42/orders/7?x=1" becomes "/api/users/{n}/orders/{n}".
 */
using System.Text.RegularExpressions;

namespace DalteNo.Utilities
{
    public static class UrlUtil
    {
        /// <summary>
        /// The trailing slash is only looked ahead at, not consumed, so in "/1/2/" both "1" and
        /// "2" are replaced here.
        /// </summary>
        private const string NumericSegmentPattern = @"/(\d+)(?=/)";
        private const string NumericSegmentReplacement = "/{n}";
        /// <summary>
        /// \z anchors to the very end of the string, so only a final numeric segment such as
        /// "/orders/42" matches here.
        /// </summary>
        private const string NumericTerminalPattern = @"/(\d+)(\z)";
        private const string NumericTerminalReplacement = "/{n}";
        /// <summary>
        /// The token inside the parentheses must be exactly 24 lowercase letters or digits. Its
        /// replacement adds no slash, because the pattern doesn't consume one.
        /// </summary>
        private const string SessionIdPattern = @"(s|S)\([a-z0-9]{24}\)";
        private const string SessionIdReplacement = "{sid}";
        /// <summary>
        /// The optional braces or parentheses on each side are matched independently, so they need
        /// not pair up.
        /// </summary>
        private const string GuidPattern = @"/[{(]{0,1}[0-9A-Fa-f]{8}-([0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}[})]{0,1}";
        /// <summary>
        /// The pattern has no end anchor, so a longer hex run keeps its characters after the first
        /// 32 behind {id}.
        /// </summary>
        private const string HexIdPattern = @"/[0-9A-Fa-f]{32}";
        private const string IdReplacement = "/{id}";

        private static Regex s_rNumericAppEscape = new Regex(NumericSegmentPattern, RegexOptions.Compiled);
        private static Regex s_rNumericAppTerminal = new Regex(NumericTerminalPattern, RegexOptions.Compiled);
        private static Regex s_rSessionidAppEscape = new Regex(SessionIdPattern, RegexOptions.Compiled);
        private static Regex s_rGUIDAppEscape = new Regex(GuidPattern, RegexOptions.Compiled);
        private static Regex s_rIDAppEscape = new Regex(HexIdPattern, RegexOptions.Compiled);

        public static string NormalizeURI(string uri)
        {
            // Null and empty input are returned as they are.
            if (string.IsNullOrEmpty(uri))
            {
                return uri;
            }

            if (uri.Contains("?"))
            {
                // Everything from the first '?' onward is cut off before any pattern runs.
                uri = uri.Substring(0, uri.IndexOf("?"));
            }

            uri = s_rNumericAppEscape.Replace(uri, NumericSegmentReplacement);
            uri = s_rNumericAppTerminal.Replace(uri, NumericTerminalReplacement);
            uri = s_rSessionidAppEscape.Replace(uri, SessionIdReplacement);
            uri = s_rGUIDAppEscape.Replace(uri, IdReplacement);
            uri = s_rIDAppEscape.Replace(uri, IdReplacement);

            // The Length > 1 check keeps a bare "/" root intact.
            if (uri.Length > 1 && uri.EndsWith("/"))
            {
                uri = uri.Substring(0, uri.Length - 1);
            }

            return uri;
        }
    }
}
