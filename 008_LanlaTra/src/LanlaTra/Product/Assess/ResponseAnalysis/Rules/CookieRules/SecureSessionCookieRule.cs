using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules;

/// <summary>
/// This rule look for "Secure" flag in cookies
/// </summary>
public class SecureSessionCookieRule : DisableAwareRule, ISetCookieRule
{
    private const string FindingPropertyHeaderName = "cookieName";

    public string Name
    {
        get { return "secure-flag-missing"; }
    }

    public bool Enabled
    {
        get { return IsEnabled; }
    }

    public SecureSessionCookieRule(IConfiguration config) : base("secure-flag-missing", config)
    {
    }

    /// <summary>
    /// Evaluate our rule.
    /// This method will be called for every response on the server
    /// </summary>
    /// <param name="response">Response that has been sent to the client</param>
    /// <param name="header">Object that represents the http header</param>
    public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
    {
        // Because this is an iterator, the Enabled check runs when the findings are first
        // enumerated, not when Evaluate is called.
        if (!Enabled)
        {
            yield break;
        }

        foreach (var cookie in header.Cookies)
        {
            // ignore persisted cookies 
            if (!cookie.IsSession)
            {
                continue;
            }

            if (!cookie.HasSecureFlag)
            {
                var finding = new FindingSensors(Name);
                // Evidence is the whole Set-Cookie header, so several insecure session cookies in
                // one header give one finding each with identical evidence.
                finding.Evidence = header.HttpHeader.ToString();
                Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");
                // The cookie name is what tells apart findings that share the same header
                // evidence.
                finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);
                yield return finding;
            }
        }
    }

    private new static readonly ILogger Logger = NLogManager.CreateLogger("SecureSessionCookieRule");
}
