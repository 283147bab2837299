/*
 * Reports a finding for each persistent cookie in a Set-Cookie header that lacks the Secure flag,
 * unless the rule is turned off by configuration. It mirrors the HttpOnly rule with the opposite
 * session test, and yields lazily.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules
{
    public class SecureCookieRule : DisableAwareRule, ISetCookieRule
    {
        private const string FindingPropertyHeaderName = "cookieName";

        private static readonly ILogger Logger = NLogManager.CreateLogger("SecureCookieRule");

        public string Name => "cookie-header-missing-flags";

        public bool Enabled => IsEnabled;

        public SecureCookieRule(IConfiguration config) : base("cookie-header-missing-flags", config)
        {
        }

        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
        {
            if (!Enabled)
            {
                yield break;
            }

            foreach (var cookie in header.Cookies)
            {
                // For example, a header with one persistent cookie lacking Secure and one session
                // cookie lacking it yields exactly one finding.
                if (cookie.IsSession || cookie.HasSecureFlag)
                {
                    continue;
                }

                var finding = new FindingSensors(Name);
                // The cookie name is the property that tells apart findings that share one header.
                finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);
                finding.Evidence = header.HttpHeader.ToString();

                Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");

                yield return finding;
            }
        }
    }
}
