/*
 * Inspects each cookie in a parsed Set-Cookie header and yields a finding for every session cookie
 * that lacks the HttpOnly flag, but only while the rule is enabled. Each finding carries the whole
 * header text as evidence and the cookie name as a property, and each is logged at debug level
 * before it is yielded. ParsedCookie holds the per-cookie name, value and flag values that the
 * rules read.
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
        private static readonly ILogger Logger = NLogManager.CreateLogger("HttpOnlyCookieRule");
        private const string FindingPropertyHeaderName = "cookieName";
        public string Name => "httponly";
        public bool Enabled => IsEnabled;
        public HttpOnlyCookieRule(IConfiguration config) : base("httponly", config)
        {
        }

        /// <inheritdoc />
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
        {
            // As an iterator, this body runs only when the caller enumerates the result, so
            // Enabled is read then, and a disabled rule gives an empty sequence.
            if (Enabled)
            {
                foreach (var cookie in header.Cookies)
                {
                    // Non-session cookies never produce a finding here, and a header with two
                    // session cookies both lacking HttpOnly yields two findings.
                    if (cookie.IsSession && !cookie.HasHttpOnlyFlag)
                    {
                        var finding = new FindingSensors(Name)
                        {
                            Evidence = header.HttpHeader.ToString(),
                        };
                        // Evidence is the same for every cookie in the header, so this property is
                        // what tells the findings apart.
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

    public record ParsedCookie
    {
        public string Name;
        public string Value;
        public bool IsSession;
        public bool HasSecureFlag;
        public bool HasHttpOnlyFlag;
    }
}
