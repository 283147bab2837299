/*
 * Reports persistent cookies that lack the Secure flag. Evaluate is lazy, so the Enabled check and
 * the walk over the header's cookies run only when a caller enumerates it. It yields one finding,
 * tagged with the cookie name, for each cookie that fails.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules;
public class SecureCookieRule : DisableAwareRule, ISetCookieRule
{
    private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("SecureCookieRule");

    private const string FindingPropertyHeaderName = "cookieName";

    public string Name => "cookie-header-missing-flags";

    public bool Enabled => IsEnabled;

    public SecureCookieRule(IConfiguration config)
        : base("cookie-header-missing-flags", config)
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
            // Session cookies are skipped, the reverse of the HttpOnly rule's test, so Secure is
            // checked only on persistent cookies.
            if (cookie.IsSession == true)
            {
                continue;
            }

            if (cookie.HasSecureFlag == true)
            {
                continue;
            }

            var rule = new FindingSensors(Name);
            rule.Properties.Add(FindingPropertyHeaderName, cookie.Name);
            // The whole raw header becomes the evidence, not just the offending cookie.
            rule.Evidence = header.HttpHeader.ToString();

            // The lambda overload defers building the message until Debug logging is enabled.
            Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");
            yield return rule;
        }
    }
}
