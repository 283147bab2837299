/*
 * Reports a finding for each session cookie in a Set-Cookie header that lacks the HttpOnly flag,
 * unless the rule is turned off through the configuration given to its base class. Evaluate is an
 * iterator, so the enabled check and the scan run only when the caller enumerates the result.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules
{
    public class HttpOnlyCookieRule : DisableAwareRule, ISetCookieRule
    {
        private const string FindingPropertyHeaderName = "cookieName";

        private static readonly ILogger Logger = NLogManager.CreateLogger("HttpOnlyCookieRule");

        public string Name => "httponly";

        public bool Enabled => IsEnabled;

        public HttpOnlyCookieRule(IConfiguration config) : base("httponly", config)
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
                // Persistent cookies and cookies that already carry HttpOnly are skipped, so
                // session cookies without the flag are the only ones reported.
                if (!cookie.IsSession || cookie.HasHttpOnlyFlag)
                {
                    continue;
                }

                var finding = new FindingSensors(Name);
                finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);
                // The evidence is the whole header text, so several findings from one header all
                // carry the same evidence.
                finding.Evidence = header.HttpHeader.ToString();

                Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");

                yield return finding;
            }
        }
    }
}
