/*
 * Scans one parsed Set-Cookie header and lazily yields a finding for each session cookie that
 * lacks the HttpOnly flag. Each finding carries the rule name, the full header text as evidence
 * and the offending cookie's name. Nothing is yielded while the rule is disabled. The file also
 * defines ParsedCookie, a record holding a cookie's name, value, session status and flag states.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using DalteNo.Configurations;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;
using DalteNo.Logs;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
    /// <summary>
    /// Check for responses - which in their Set-Cookie header
    /// set a session cookie - to include the http-only flag
    /// </summary>
    public class HttpOnlyCookieRule : DisableAwareRule, ISetCookieRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("HttpOnlyCookieRule");

        /// <summary>
        /// Key under which each finding stores the offending cookie's name.
        /// </summary>
        private const string FindingPropertyHeaderName = "cookieName";

        public string Name
        {
            get { return "httponly"; }
        }

        public bool Enabled => IsEnabled;

        public HttpOnlyCookieRule(IConfiguration config) : base("httponly", config)
        {
        }

        ///<see cref="DisableAwareRule.IsEnabled"/>
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
        {
            // Because this is an iterator, the enabled check runs on first enumeration, not when
            // Evaluate is called.
            if (!Enabled)
            {
                yield break;
            }

            foreach(var cookie in header.Cookies) 
            {
                // Persistent cookies are skipped here whatever their flags are.
                if(cookie.IsSession && !cookie.HasHttpOnlyFlag) 
                {
                    var finding = new FindingSensors(Name);
    
                    Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");
    
                    // Every finding from one header gets the same evidence text, so the cookieName
                    // property is what tells them apart.
                    finding.Evidence = header.HttpHeader.ToString();
                    finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);
                    yield return finding;
                }
            }  
        }
    }

    public record ParsedCookie {
        public string Name;
        public string Value;
        public bool IsSession;
        public bool HasSecureFlag;
        public bool HasHttpOnlyFlag;
    }
}
