/*
 * Reports session cookies that lack the HttpOnly flag. Evaluate is an iterator, so nothing runs
 * until a caller enumerates it, not even the Enabled check. It then walks the cookies parsed from
 * one Set-Cookie header and yields one finding for each offending cookie.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules;
public class HttpOnlyCookieRule : DisableAwareRule, ISetCookieRule
{
    private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("HttpOnlyCookieRule");

    private const string FindingPropertyHeaderName = "cookieName";

    public string Name => "httponly";
    public bool Enabled => IsEnabled;

    public HttpOnlyCookieRule(IConfiguration config) : base("httponly", config)
    {
    }

    public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
    {
        if (!Enabled)
        {
            yield break;
        }

        foreach (var cookie in header.Cookies)
        {
            // Persistent cookies are out of scope here, so any cookie with IsSession false is
            // skipped whatever its flags.
            if (cookie.IsSession == false)
            {
                continue;
            }

            if (cookie.HasHttpOnlyFlag == true)
            {
                continue;
            }

            var rule = new FindingSensors(Name);
            rule.Properties.Add(FindingPropertyHeaderName, cookie.Name);
            // The evidence is the whole header text, so every finding from the same header carries
            // identical evidence.
            rule.Evidence = header.HttpHeader.ToString();

            Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");
            yield return rule;
        }
    }
}
