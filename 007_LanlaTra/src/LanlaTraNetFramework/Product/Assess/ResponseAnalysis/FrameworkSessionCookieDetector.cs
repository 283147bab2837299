/*
 * Decides whether a cookie is a session cookie by matching its whole name against one regex built
 * once in the constructor. The pattern accepts ASP.NET_SessionId, .ASPXFORMSAUTH, FedAuth and any
 * name starting with __RequestVerificationToken_. When web.config's sessionState section sets a
 * cookie name, that name is accepted first. If reading the section fails, the error is logged and
 * only the built-in names are used.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using DalteNo.Logs;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTraNetFramework.Utilities;
using NLog;

namespace LanlaTraNetFramework.Product.Assess.ResponseAnalysis
{
    /// <summary>
    /// Detects session cookies by matching their names against known session cookie names.
    /// <para></para>
    /// It also checks for the session cookie name in web.config
    /// </summary>
    public class FrameworkSessionCookieDetector : ISessionCookieDetector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("FrameworkSessionCookieDetector");

        private readonly Regex _regexSessionCookie;

        /// <param name="configurationManager">Dependency injection of <see cref="IConfigurationManagerWrap"/> for testing</param>
        public FrameworkSessionCookieDetector(IConfigurationManagerWrap configurationManager)
        {
            var webConfigSessionCookieName = GetSessionCookieName(configurationManager);

            // The "^(" here and the ")$" at the end anchor every alternative to the full name. For
            // example, "ASP.NET_SessionIdX" fails, while "__RequestVerificationToken_abc" matches
            // through its ".*".
            var builder = new StringBuilder("^(");

            if (!string.IsNullOrEmpty(webConfigSessionCookieName))
            {
                // Escaping makes dots and other metacharacters literal. Without it,
                // ".ASPXFORMSAUTH" would also match "XASPXFORMSAUTH".
                builder.Append("(" + Regex.Escape(webConfigSessionCookieName) + ")");
                builder.Append("|");
            }

            builder.Append("(" + Regex.Escape("ASP.NET_SessionId") + ")");
            builder.Append("|");
            builder.Append("(" + Regex.Escape(".ASPXFORMSAUTH") + ")");
            builder.Append("|");
            builder.Append("(FedAuth)");
            builder.Append("|");
            builder.Append("(__RequestVerificationToken_.*)");
            builder.Append(")$");

            // No IgnoreCase option is set, so matching is case-sensitive: "asp.net_sessionid" is
            // not treated as a session cookie.
            _regexSessionCookie = new Regex(builder.ToString(), RegexOptions.Compiled);
        }

        /// <summary>
        /// Detects .NET session cookies from their names
        /// </summary>
        public bool IsSessionCookie(string name)
        {
            // Regex.IsMatch throws ArgumentNullException when name is null.
            return _regexSessionCookie.IsMatch(name);
        }

        private static string GetSessionCookieName(IConfigurationManagerWrap configurationManager)
        {
            try
            {
                if (configurationManager.GetSection("system.web/sessionState") is SessionStateSection sessionStateSection &&
                    !string.IsNullOrEmpty(sessionStateSection.CookieName))
                {
                    return sessionStateSection.CookieName;
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"Error retrieving session cookie name from web.config: {e}");
            }

            // Also reached when the section is absent, is not a SessionStateSection, or has an
            // empty cookie name.
            return null;
        }
    }
}
