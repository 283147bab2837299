/*
 * Flags each cookie in a Set-Cookie header that the parser marked as a session cookie and that
 * lacks the HttpOnly attribute, with one finding per cookie. Each finding carries the cookie name
 * under "cookieName" and the whole header text as evidence, so two flagged cookies from one header
 * share the same evidence.
 */
using System.Collections.Generic;
using LanlaTra.Model;
using NLog;
using DalteNo.Logs;
using DalteNo.Configurations;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
    public class HttpOnlyCookieRule : DisableAwareRule, ISetCookieRule
    {
        private const string FindingPropertyHeaderName = "cookieName";
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("HttpOnlyCookieRule");

        public string Name => "httponly";

        public bool Enabled => IsEnabled;

        public HttpOnlyCookieRule(IConfiguration config) : base("httponly", config)
        {
        }

        public IEnumerable<Model.Trace.FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
        {
            // The rule checks Enabled itself, so it returns nothing even when it is called
            // directly rather than through CookieAnalyzer.
            if (!Enabled)
            {
                yield break;
            }

            foreach (var cookie in header.Cookies)
            {
                if (cookie.IsSession && !cookie.HasHttpOnlyFlag)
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
