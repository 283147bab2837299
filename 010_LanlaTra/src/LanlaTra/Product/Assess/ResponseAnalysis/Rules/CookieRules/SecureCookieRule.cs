/*
 * Yields a finding for each non-session cookie in a parsed Set-Cookie header that lacks the Secure
 * flag, but only while the rule is enabled. Findings carry the full header text as evidence and
 * the cookie name under the "cookieName" property, and each is logged at debug level before it is
 * yielded.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules
{
    public class SecureCookieRule : DisableAwareRule, ISetCookieRule
    {
        private static readonly ILogger Logger  = NLogManager.CreateLogger("SecureCookieRule");
        private const           string FindingPropertyHeaderName = "cookieName";
        public string  Name    => "cookie-header-missing-flags";
        public bool Enabled => IsEnabled;
    
        public SecureCookieRule(IConfiguration config) : base("cookie-header-missing-flags", config)
        {
        }

        /// <inheritdoc />
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
        {
            // Evaluated lazily when enumeration starts, so a disabled rule yields an empty
            // sequence.
            if (Enabled)
            {
                foreach (var cookie in header.Cookies)
                {
                    // Session cookies are skipped here: a header with one persistent cookie and
                    // one session cookie, both without Secure, yields one finding.
                    if (!cookie.IsSession && !cookie.HasSecureFlag)
                    {
                        var finding = new FindingSensors(Name)
                        {
                            Evidence = header.HttpHeader.ToString()
                        };
                        // Each finding names a single cookie, while Evidence repeats the whole
                        // header shared by all its cookies.
                        finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);

                        Logger.Debug(() =>
                                         $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}"
                                    );
                        
                        yield return finding;
                    }
                }
            }
        }
    }
}
