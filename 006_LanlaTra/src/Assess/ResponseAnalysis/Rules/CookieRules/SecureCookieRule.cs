/*
 * Flags each cookie that the parser did not mark as a session cookie and that lacks the Secure
 * attribute. SecureSessionCookieRule covers session cookies, so with both rules enabled, a cookie
 * without Secure is reported by exactly one of the two.
 */
using System.Collections.Generic;
using LanlaTra.Model;
using NLog;
using DalteNo.Logs;
using DalteNo.Configurations;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
    public class SecureCookieRule : DisableAwareRule, ISetCookieRule
    {
        private const string FindingPropertyHeaderName = "cookieName";
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("SecureCookieRule");

        public string Name => "cookie-header-missing-flags";

        public bool Enabled => IsEnabled;

        public SecureCookieRule(IConfiguration config) : base("cookie-header-missing-flags", config)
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
                // A non-session cookie such as "id=1; HttpOnly" yields one finding, while "id=1;
                // Secure" yields none whatever its HttpOnly state.
                if (!cookie.IsSession && !cookie.HasSecureFlag)
                {
                    var finding = new Model.Trace.FindingSensors(Name, response.ServerPath, response.ApplicationPath);
                    // The cookie name goes into the properties, and the evidence is the text of
                    // the whole header, not of the single cookie.
                    finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);
                    finding.Evidence = header.HttpHeader.ToString();

                    Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");

                    yield return finding;
                }
            }
        }
    }
}
