namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules;

using System.Collections.Generic;
using Common.Configurations;
using Common.Logs;
using Model;
using Model.Trace;
using NLog;

/// <summary>
/// The secure cookie rule evaluates cookies from Response headers. If the cookie secure flag is not set,
/// then this rule will create a sensor to report the issue.
/// </summary>
public class SecureCookieRule(IConfiguration config) : DisableAwareRule("cookie-header-missing-flags", config), ISetCookieRule
{
    /// <summary>
    /// Key under which the offending cookie's name is stored, matching the key the HttpOnly rule
    /// uses.
    /// </summary>
    private const string FindingPropertyHeaderName = "cookieName";

    /// <summary>
    /// Must match the rule id passed to DisableAwareRule so that findings and the disable setting
    /// refer to the same rule.
    /// </summary>
    public string Name => "cookie-header-missing-flags";
    public bool Enabled => IsEnabled;

    /// <summary>
    /// Evaluate the response for Secure flag on any cookies
    /// </summary>
    /// <param name="response">Response from the application defining all cookies</param>
    public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
    {
        // Being an iterator, this check is deferred until enumeration; a disabled rule yields an
        // empty sequence rather than null.
        if (!Enabled)
        {
            yield break;
        }

        foreach (var cookie in header.Cookies)
        {
            // No reason to check session cookies for secure flags
            if (cookie.IsSession || cookie.HasSecureFlag)
            {
                continue;
            }

            // A cookie is reported only when it is non-session and lacks the Secure flag; session
            // cookies are left to the HttpOnly rule.
            var finding = new FindingSensors(Name);
            finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);
            finding.Evidence = header.HttpHeader.ToString();
            // Deferred formatting avoids building the string unless debug logging is enabled.
            Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");

            yield return finding;
        }
    }

    private static readonly ILogger Logger = NLogManager.CreateLogger("SecureCookieRule");
}
