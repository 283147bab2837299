/*
 * Yields one finding for each non-session cookie in a Set-Cookie header that lacks the Secure
 * flag, and skips session cookies entirely. Each finding records the header text as evidence and
 * the cookie name as a property. Like the HttpOnly rule, it yields nothing while disabled, and it
 * only runs when its result is enumerated.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;
using DalteNo.Logs;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
    /// <summary>
    /// Checks for non-session cookies - set in Set-Cookie
    /// headers - without the secure flag.
    /// </summary>
    public class SecureCookieRule : DisableAwareRule, ISetCookieRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SecureCookieRule");

        private const string FindingPropertyHeaderName = "cookieName";

        public string Name
        {
            get { return "cookie-header-missing-flags"; }
        }

        public bool Enabled => IsEnabled;

        /// <summary>
        /// The base receives the same string that Name returns.
        /// </summary>
        public SecureCookieRule(IConfiguration config) : base("cookie-header-missing-flags", config)
        {
        }

        ///<see cref="DisableAwareRule.IsEnabled"/>
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
        {
            if (!Enabled)
            {
                yield break;
            }
            
            foreach(var cookie in header.Cookies) 
            {
                // Session cookies are never reported here, even without Secure.
                if(!cookie.IsSession && !cookie.HasSecureFlag) 
                {
                    var finding = new FindingSensors(Name);
    
                    Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");
     
                    // All findings from one header share this evidence text, so they are told
                    // apart by their cookie name.
                    finding.Evidence = header.HttpHeader.ToString();
                    finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);
                    yield return finding;
                }
            }   
        }
    }
}
