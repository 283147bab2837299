/*
 * Flags each cookie that the session detector recognised by name and that lacks the Secure
 * attribute. It emits one finding per cookie, with the cookie name under "cookieName" and the raw
 * header as evidence. Non-session cookies without Secure are left to SecureCookieRule, and a
 * missing HttpOnly on a session cookie is left to HttpOnlyCookieRule.
 */
using System.Collections.Generic;
using LanlaTra.Assess.ResponseAnalysis.Rules;
using LanlaTra.Model;
using NLog;
using DalteNo.Logs;
using DalteNo.Configurations;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
    public class SecureSessionCookieRule : DisableAwareRule, ISetCookieRule
    {
        private const string FindingPropertyHeaderName = "cookieName";
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("SecureSessionCookieRule");

        public string Name => "secure-flag-missing";

        public bool Enabled => IsEnabled;

        public SecureSessionCookieRule(IConfiguration config) : base("secure-flag-missing", config)
        {
        }

        public IEnumerable<Model.Trace.FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
        {
            if (!Enabled)
            {
                yield break;
            }

            foreach (var cookie in header.Cookies)
            {
                // A session cookie missing both flags is reported here and also by
                // HttpOnlyCookieRule, which gives two findings.
                if (cookie.IsSession && !cookie.HasSecureFlag)
                {
                    var finding = new Model.Trace.FindingSensors(Name, response.ServerPath, response.ApplicationPath);
                    finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);
                    finding.Evidence = header.HttpHeader.ToString();

                    Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");

                    yield return finding;
                }
            }
        }
    }
}
