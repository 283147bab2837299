/*
 * Decides whether a cookie name is a session cookie by matching it against one anchored regex
 * built at construction. The pattern holds the cookie name set in the web configuration's
 * sessionState section, when there is one, plus fixed names. The last alternative accepts any name
 * that begins with "__RequestVerificationToken_". A failure while reading the configuration is
 * logged and treated as if no name were configured.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using NLog;
using DalteNo.Logs;
using LanlaTraNetFramework.Utilities;
using LanlaTra.Product.Assess.ResponseAnalysis;

namespace LanlaTraNetFramework.Assess.ResponseAnalysis
{
    public class FrameworkSessionCookieDetector : ISessionCookieDetector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(FrameworkSessionCookieDetector));

        private readonly Regex _regexSessionCookie;

        public FrameworkSessionCookieDetector(IConfigurationManagerWrap configurationManager)
        {
            string sessionCookieName = GetSessionCookieName(configurationManager);
            // The "^(?:" prefix and the closing ")$" anchor every alternative to the whole name,
            // so "ASP.NET_SessionId" matches but "ASP.NET_SessionIdX" does not.
            StringBuilder pattern = new StringBuilder($"^(?:");

            if (!string.IsNullOrEmpty(sessionCookieName))
            {
                // Escaping keeps regex characters in the configured name literal, just as for
                // ".ASPXFORMSAUTH", whose leading dot would otherwise match any character.
                pattern.Append($"({Regex.Escape(sessionCookieName)})");
                pattern.Append("|");
            }

            pattern.Append($"({Regex.Escape("ASP.NET_SessionId")})");
            pattern.Append("|");
            pattern.Append($"({Regex.Escape(".ASPXFORMSAUTH")})");
            pattern.Append("|");
            pattern.Append("(FedAuth)");
            pattern.Append("|");
            // Left unescaped so ".*" matches any suffix, including none;
            // "__RequestVerificationToken_" on its own also matches.
            pattern.Append("(__RequestVerificationToken_.*)");
            pattern.Append(")$");

            // Built once per detector and matched case-sensitively, so "asp.net_sessionid" is not
            // a session cookie.
            _regexSessionCookie = new Regex(pattern.ToString(), RegexOptions.Compiled);
        }

        public bool IsSessionCookie(string name)
        {
            // Regex.IsMatch throws ArgumentNullException when name is null.
            return _regexSessionCookie.IsMatch(name);
        }

        private static string GetSessionCookieName(IConfigurationManagerWrap configurationManager)
        {
            try
            {
                // The type pattern also rejects a missing section, because GetSection returning
                // null fails the match.
                if (configurationManager.GetSection("system.web/sessionState") is SessionStateSection configSection &&
                    !string.IsNullOrEmpty(configSection.CookieName))
                {
                    return configSection.CookieName;
                }
            }
            catch (Exception exception)
            {
                Logger.Warn($"Error retrieving session cookie name from web.config: {exception}");
            }

            // Null here means only the fixed names end up in the pattern.
            return null;
        }
    }
}
