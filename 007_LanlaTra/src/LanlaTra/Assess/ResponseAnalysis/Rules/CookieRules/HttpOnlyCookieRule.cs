namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules;

using System.Collections.Generic;
using Common.Configurations;
using Common.Logs;
using Model;
using Model.Trace;
using NLog;

/// <summary>
/// http only cookie rule evaluates response header cookie for HttpOnly flag. If the HttpOnly flag is not set, this rule will create a sensor.
/// </summary>
public class HttpOnlyCookieRule(IConfiguration config) : DisableAwareRule("httponly", config), ISetCookieRule
{
    /// <summary>
    /// Key under which the offending cookie's name is stored in each finding's properties.
    /// </summary>
    private const string FindingPropertyHeaderName = "cookieName";

    public string Name => "httponly";
    public bool Enabled => IsEnabled;

    /// <summary>
    /// Evaluate the response for HttpOnly flag on any cookies
    /// </summary>
    /// <param name="response">Response from the application defining all cookies</param>
    public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
    {
        // Because this is an iterator, the check runs when the caller starts enumerating, not when
        // Evaluate is called.
        if (!Enabled)
        {
            yield break;
        }

        // Yields one finding per offending cookie, so a header with several such cookies reports
        // each separately.
        foreach (var cookie in header.Cookies)
        {
            // Only session cookies are checked for the http only flag
            if (!cookie.IsSession || cookie.HasHttpOnlyFlag)
            {
                continue;
            }

            var finding = new FindingSensors(Name);
            finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);
            // Every finding from one header carries the whole header text as evidence, not just
            // the cookie's own part.
            finding.Evidence = header.HttpHeader.ToString();
            // The lambda defers building the message, so the URL and cookie name are only
            // formatted when debug logging is on.
            Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");
            yield return finding;
        }
    }

    private static readonly ILogger Logger = NLogManager.CreateLogger("HttpOnlyCookieRule");
}
