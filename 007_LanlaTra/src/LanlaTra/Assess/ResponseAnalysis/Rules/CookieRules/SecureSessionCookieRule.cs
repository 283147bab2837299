/*
 * Reports session cookies set without the Secure flag. For each cookie parsed from one Set-Cookie
 * header, Evaluate skips persistent cookies and those already marked Secure. It yields a finding
 * naming each remaining cookie, with the full header text as evidence. A disabled rule yields
 * nothing.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
    public class SecureSessionCookieRule : DisableAwareRule, ISetCookieRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SecureSessionCookieRule");

        public string Name => "secure-flag-missing";
        public bool Enabled => IsEnabled;

        public SecureSessionCookieRule(IConfiguration config) : base("secure-flag-missing", config)
        {
        }

        private const string FindingPropertyHeaderName = "cookieName";

        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
        {
            if (!Enabled)
            {
                yield break;
            }   
            // One header can yield several findings, one per offending cookie, and each carries
            // the same header text as evidence.
            foreach (var cookie in header.Cookies)
            {
                if (!cookie.IsSession)
                {
                    continue;
                }
                if (cookie.HasSecureFlag)
                {
                    continue;
                }

                var finding = new FindingSensors(Name);
                finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);
                finding.Evidence = header.HttpHeader.ToString();
                Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");
                yield return finding;
            }
        }
    }
}
