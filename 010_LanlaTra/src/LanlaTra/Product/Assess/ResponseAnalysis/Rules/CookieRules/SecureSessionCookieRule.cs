/*
 * Reports each session cookie in a Set-Cookie header that lacks the Secure flag, yielding nothing
 * when the rule is disabled. One header can produce several findings, one per such cookie. Each
 * finding names the cookie and carries the whole raw header as evidence.
 */
using System.Collections.Generic;

using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules
{
    public class SecureSessionCookieRule : DisableAwareRule, ISetCookieRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SecureSessionCookieRule));
        private const string FindingPropertyHeaderName = "cookieName";
        
        public string Name => "secure-flag-missing";

        public bool Enabled => IsEnabled;
        
        public SecureSessionCookieRule(IConfiguration config) : base("secure-flag-missing", config)
        {
        }
        
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
        {
            if (!Enabled) yield break;
            
            foreach (var cookie in header.Cookies)
            {
                // Persistent cookies are skipped, and so are session cookies that already carry
                // Secure.
                if (!cookie.IsSession || cookie.HasSecureFlag) continue;

                var finding = new FindingSensors(Name);
                finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);
                // Findings from the same header share identical evidence text.
                finding.Evidence = header.HttpHeader.ToString();
                Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");
                yield return finding;
            }
        }
    }
}
