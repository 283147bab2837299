/*
 * Decides whether a cookie name marks a session by matching it against one anchored regular
 * expression, built from the application's session options. The constructor only captures the
 * build context inside a Lazy factory. The first IsSessionCookie call runs ValueFactory, which
 * asks GetSessionCookieName for the configured name and joins it with two fixed alternatives.
 * Later calls reuse that compiled pattern.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using DalteNo.Logs;
using JalveMex.Framework;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Options;

using NLog;

namespace JalveMex.Product.Assess.ResponseAnalysis
{
    /// <summary>
    /// Detects whether a cookie is a session cookie or not.
    /// </summary>
    public class CoreSessionCookieDetector : LanlaTra.Product.Assess.ResponseAnalysis.ISessionCookieDetector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(CoreSessionCookieDetector));

        /// <summary>
        /// Holds the compiled pattern. It is created on first use, so session options are read only
        /// when a cookie is first tested.
        /// </summary>
        private readonly Lazy<Regex> _regexSessionCookieCache;

        /// <summary>
        /// Constructor
        /// </summary>
        public CoreSessionCookieDetector(IApplicationBuildContext buildContext)
        {
            _regexSessionCookieCache = new Lazy<Regex>(() => ValueFactory(buildContext));
        }

        /// <inheritdoc />
        public bool IsSessionCookie(string name)
        {
            // The pattern is anchored at both ends, so the whole cookie name must match, not just
            // a part of it.
            return _regexSessionCookieCache.Value.IsMatch(name);
        }

        private static Regex ValueFactory(IApplicationBuildContext buildContext)
        {
            var sessionCookieName = GetSessionCookieName(buildContext);

            // For a cookie named .AspNetCore.Session the result is
            // ^(?:(\.AspNetCore\.Session)|(FedAuth)|(__RequestVerificationToken_.*))$ and
            // Regex.Escape guards the dots.
            var sb = new System.Text.StringBuilder("^(?:");

            if (!string.IsNullOrEmpty(sessionCookieName))
            {
                sb.Append("(" + Regex.Escape(sessionCookieName) + ")");
                sb.Append("|");
            }

            sb.Append("(FedAuth)");

            sb.Append("|");
            // Any name that starts with this prefix matches, including the bare prefix with
            // nothing after it.
            sb.Append("(__RequestVerificationToken_.*)");

            sb.Append(")$");

            return new Regex(sb.ToString(), RegexOptions.Compiled);
        }

        private static string GetSessionCookieName(IApplicationBuildContext buildContext)
        {
            try
            {
                // Any exception thrown while reading the options falls to the catch below, which
                // also yields the default name.
                var sessionOptionsList = buildContext.GetSessionOptions().ToList();

                // A name is taken only from a single registration. Zero or several registrations
                // fall back to the default cookie name.
                if (sessionOptionsList.Count == 1)
                {
                    var sessionOptions = sessionOptionsList.Single();

                    if (sessionOptions?.Value is SessionOptions options)
                    {
                        var sessionCookieName = options.Cookie?.Name;

                        if (!string.IsNullOrWhiteSpace(sessionCookieName))
                        {
                            return sessionOptions.Value.Cookie.Name;
                        }
                    }
                }

                return SessionDefaults.CookieName;
            }
            catch (Exception e)
            {
                // The failure is logged only as a warning, and detection goes on with the default
                // name.
                Logger.Warn($"Error fetching Session Cookie name: {e.Message}");
                return SessionDefaults.CookieName;
            }
        }
    }
}
