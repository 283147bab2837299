using System;
using System.Text.RegularExpressions;
using LanlaTra.Product.Assess.ResponseAnalysis;
using Microsoft.AspNetCore.Session;
using System.Text;
using System.Linq;

namespace JalveMex.Assess.ResponseAnalysis
{
    /// <summary>
    /// Handles session cookie analysis for .net standard.
    /// </summary>
    public class CoreSessionCookieDetector : ISessionCookieDetector
    {
        /// <summary>
        /// The cached Regex.
        /// </summary>
        private readonly Lazy<Regex> _regexSessionCookieCache;

        /// <summary>
        /// Initializes an instance of the <see cref="CoreSessionCookieDetector"/> class.
        /// </summary>
        /// <param name="buildContext">The build context to use.</param>
        public CoreSessionCookieDetector(IApplicationBuildContext buildContext)
        {
            // The regex is built on first use rather than at construction, so the session options
            // are read only when a cookie is first checked.
            _regexSessionCookieCache = new Lazy<Regex>(() => ValueFactory(buildContext));
        }

        /// <summary>
        /// Checks if a name is a Session Cookie.
        /// </summary>
        /// <param name="name">A cookie name string.</param>
        /// <returns>True if the name is a Session Cookie; otherwise, False.</returns>
        public bool IsSessionCookie(string name) => _regexSessionCookieCache.Value.IsMatch(name);

        /// <summary>
        /// Creates a value to be cached.
        /// </summary>
        /// <param name="buildContext">The build context to use.</param>
        /// <returns>The new Cached Regex.</returns>
        private static Regex ValueFactory(IApplicationBuildContext buildContext)
        {
            var sessionCookieName = GetSessionCookieName(buildContext);
            var regexString = new StringBuilder("^(?:");

            // .net core current session = CookieName + "_" + "Id", example: .AspNetCore.Session_Id
            if (!string.IsNullOrEmpty(sessionCookieName))
            {
                // The configured name is escaped because names such as ".AspNetCore.Session"
                // contain dots that would otherwise match any character.
                regexString.Append("(" + Regex.Escape(sessionCookieName) + ")");
                regexString.Append("|");
            }

            // .net session CookieName can be the same
            regexString.Append("(FedAuth)");
            regexString.Append("|");

            // MVC token
            regexString.Append("(__RequestVerificationToken_.*)");
            // The anchors wrap the whole alternation, so every name must match in full.
            regexString.Append(")$");
            
            // Compiled costs more up front but is built once per detector and then reused for
            // every cookie.
            return new Regex(regexString.ToString(), RegexOptions.Compiled);
        }

        /// <summary>
        /// Determines the cookie name for a session cookie.
        /// </summary>
        /// <param name="buildContext">The build context to use.</param>
        /// <returns>The cookie name for a session cookie.</returns>
        private static string GetSessionCookieName(IApplicationBuildContext buildContext)
        {
            var allSessionOptions = buildContext.GetSessionOptions().ToList();

            // Only analyze a singleton object for a custom session cookie name, because it is possible that the type is different
            if (allSessionOptions.Count == 1)
            {
                var options = allSessionOptions.Single().Value;
                // Null options or a null cookie fall through to the framework default instead of
                // throwing.
                var sessionCookieName = options?.Cookie?.Name;

                // A blank or whitespace-only name is treated as unset and also falls back to the
                // default.
                if (!string.IsNullOrWhiteSpace(sessionCookieName))
                {
                    return allSessionOptions.Single().Value.Cookie.Name;
                }
            }

            // Default
            return SessionDefaults.CookieName;
        }
    }
}
