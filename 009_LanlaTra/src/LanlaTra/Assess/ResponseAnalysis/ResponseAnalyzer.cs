/*
 * Runs the configured response-security rules over one captured HTTP response and collects their
 * findings in a single list. The constructor reads the disabled-rule list and two scan switches
 * from configuration, and it builds three cookie watchers around one shared AspnetCookieUtil.
 * Analyze optionally logs the response and then runs two groups of rules. Body rules run only for
 * HTML or untyped bodies, and header rules run whether or not a body exists. Any rule is skipped
 * when its id is disabled, and every rule that runs appends to the same list, which Analyze
 * returns. Static helpers let rule classes build findings and let callers test server headers for
 * frame-breaking.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using LanlaTra.Assess.ResponseAnalysis.Rules;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Generic;

namespace LanlaTra.Assess.ResponseAnalysis
{
    public class ResponseAnalyzer : IResponseAnalyzer
    {
        private const string CONTENT_TYPE = "content-type";
        private const string HTML = "html";

        /// <summary>
        /// When true, Analyze skips the clickjacking rule even if its rule id is not in the
        /// disabled list.
        /// </summary>
        protected bool ClickjackingDisabledByServerHeader { get; set; }

        private readonly ICollection<string> _disabledRules;
        private readonly HttpOnlyCookieWatcher _httpOnlyCookieWatcher;
        private readonly SessionCookieSecureFlagWatcher _sessionCookieSecureFlagWatcher;
        private readonly NonSessionCookieSecureFlagWatcher _nonSessionCookieSecureFlagWatcher;
        private readonly bool _scanResponse;
        private readonly bool _scanHeaders;

        public ResponseAnalyzer(IConfiguration config, AppCreationSettings appSettings, AspnetCookieUtil aspnetCookieUtil)
        {
            var disabledRules = config.GetStringArrayValue("assess.disabled_rules", null, appSettings);
            // A missing setting gives an empty set, so IsRuleDisabled can always query it. Lookups
            // use the default string comparer, so rule ids must match exactly, including case.
            _disabledRules = disabledRules != null ? new HashSet<string>(disabledRules) : new HashSet<string>();
            // Body rules and header rules are switched on separately; with both switches false,
            // Analyze always returns an empty list.
            _scanResponse = config.GetBoolValue("assess.enable_scan_response");
            _scanHeaders = config.GetBoolValue("assess.enable_scan_headers");

            _httpOnlyCookieWatcher = new HttpOnlyCookieWatcher(aspnetCookieUtil);
            _sessionCookieSecureFlagWatcher = new SessionCookieSecureFlagWatcher(aspnetCookieUtil);
            _nonSessionCookieSecureFlagWatcher = new NonSessionCookieSecureFlagWatcher(aspnetCookieUtil);
        }

        /// <summary>
        /// Returns true only when a non-empty header list holds a header that ClickjackingWatcher
        /// reports as frame-breaking, and logs that header's name and value.
        /// </summary>
        public static bool CheckServerHeaderForFramebreaking(List<TelrarioHttpHeader> serverHeaders)
        {
            if (serverHeaders == null || serverHeaders.Count <= 0)
            {
                return false;
            }

            TelrarioHttpHeader cspHeader = ClickjackingWatcher.CheckFrameBreaking(serverHeaders);
            if (cspHeader != null)
            {
                Logging.LogInfo("The clickjacking response rule will be disabled for this application - Framebreaking header [{0}: {1}].", cspHeader.Name, cspHeader.Value);
                return true;
            }

            return false;
        }

        public virtual List<FindingSensors> Analyze(ResponseDefinition response, string virtualPath)
        {
            var findings = new List<FindingSensors>();
            // A null response gives an empty list rather than null, so callers can always iterate
            // the result.
            if (response == null)
            {
                return findings;
            }

            // Headers and a body preview are logged only at the verbose level; other levels log
            // nothing here.
            switch (Logging.LogLevel)
            {
                case LoggingLevel.VerboseAndAbove:
                    if (response.ResponseHeaders != null)
                    {
                        foreach (var header in response.ResponseHeaders)
                        {
                            Logging.LogVerbose(() => $"{nameof(ResponseAnalyzer)} - Header: {header.Name}; Value: {header.Value}");
                        }
                    }

                    if (!string.IsNullOrEmpty(response.ResponseBody))
                    {
                        // The body is logged as its length plus a prefix of at most 80 characters,
                        // so a 200-character body logs as response[200]: followed by its first 80
                        // characters and then ....
                        Logging.LogVerbose(() => $"{nameof(ResponseAnalyzer)}.{nameof(Analyze)}: response[{response.ResponseBody.Length}]:" +
                                                 $"{response.ResponseBody.Substring(0, Math.Min(response.ResponseBody.Length, 80))}...");
                    }
                    break;
            }

            // Response checks
            if (_scanResponse)
            {
                var contentType = GetContentType(response);
                // Body rules need a non-empty body whose content type contains html, or one with
                // no content type at all. For example, text/html; charset=utf-8 qualifies, while
                // application/json does not.
                if (string.IsNullOrEmpty(response.ResponseBody) == false
                    && (contentType.Contains(HTML) || HasNoContentType(contentType)))
                {
                    // A clickjacking finding needs both the rule to be enabled and no
                    // frame-breaking header reported by the server.
                    if (!ClickjackingDisabledByServerHeader && !IsRuleDisabled("clickjacking-control-missing"))
                    {
                        ClickjackingWatcher.CheckResponse(response, findings);
                    }

                    if (!IsRuleDisabled("autocomplete-missing"))
                    {
                        AutocompleteWatcher.CheckResponse(response, findings);
                    }

                    if (!IsRuleDisabled("parameter-pollution"))
                    {
                        ParameterPollutionWatcher.CheckResponse(response, findings);
                    }
                }
            }

            // Header checks
            if (_scanHeaders)
            {
                // Header rules run even when the body is empty, and each watcher appends its
                // findings to the shared list in this fixed order.
                if (!IsRuleDisabled("insecure-auth-protocol"))
                {
                    HttpAuthWatcher.CheckResponse(response, findings);
                }

                if (!IsRuleDisabled("cache-controls-missing"))
                {
                    CacheControlWatcher.CheckResponse(response, findings);
                }

                // Cookie rules check their own rule ids inside CheckCookies, so no guard is needed
                // here.
                CheckCookies(response, findings);

                if (!IsRuleDisabled("csp-header-missing"))
                {
                    CspHeaderMissingWatcher.CheckResponse(response, findings);
                }

                if (!IsRuleDisabled("csp-header-insecure"))
                {
                    CspHeaderInsecureWatcher.CheckResponse(response, findings);
                }

                if (!IsRuleDisabled("xss-protection-header-missing"))
                {
                    XssProtectionHeaderWatcher.CheckResponse(response, findings);
                }

                if (!IsRuleDisabled("xcontenttype-header-missing"))
                {
                    XContentHeaderMissingWatcher.CheckResponse(response, findings);
                }

                if (!IsRuleDisabled("hsts-header-missing"))
                {
                    HstsHeaderWatcher.CheckResponse(response, findings);
                }
            }

            return findings;
        }

        /// <summary>
        /// Parses Set-Cookie headers once and hands the same parsed list to each cookie watcher
        /// whose rule is enabled.
        /// </summary>
        private void CheckCookies(ResponseDefinition response, List<FindingSensors> findings)
        {
            var firstCookieRule = !IsRuleDisabled("httponly");
            var secondCookieRule = !IsRuleDisabled("secure-flag-missing");
            var thirdCookieRule = !IsRuleDisabled("cookie-header-missing-flags");
            // When all three cookie rules are disabled, it returns before any header parsing is
            // done.
            if (!firstCookieRule && !secondCookieRule && !thirdCookieRule)
            {
                return;
            }

            var cookies = AspnetCookieUtil.GetAllCookies(response);
            // GetAllCookies returns null when there are no headers, or when no set-cookie header
            // held a name=value pair, so no cookie rule has anything to inspect.
            if (cookies == null)
            {
                return;
            }

            if (firstCookieRule)
            {
                _httpOnlyCookieWatcher.CheckResponse(response, cookies, findings);
            }

            if (secondCookieRule)
            {
                _sessionCookieSecureFlagWatcher.CheckResponse(response, cookies, findings);
            }

            if (thirdCookieRule)
            {
                _nonSessionCookieSecureFlagWatcher.CheckResponse(response, cookies, findings);
            }
        }

        private static bool HasNoContentType(string type)
        {
            return string.IsNullOrWhiteSpace(type);
        }

        /// <summary>
        /// This is a plain set lookup, so a rule id listed twice in configuration behaves the same
        /// as one listed once.
        /// </summary>
        private bool IsRuleDisabled(string ruleId)
        {
            return _disabledRules.Contains(ruleId);
        }

        /// <summary>
        /// Returns ResponseContentType as given when it is non-empty. Otherwise it returns the
        /// value of the first header named content-type in any case, lowercased. If neither exists
        /// it returns an empty string, which HasNoContentType treats as untyped.
        /// </summary>
        private static string GetContentType(ResponseDefinition response)
        {
            if (response.ResponseContentType != null && response.ResponseContentType.Length > 0)
            {
                return response.ResponseContentType;
            }

            if (response.ResponseHeaders != null)
            {
                foreach (var header in response.ResponseHeaders)
                {
                    if (header.Name.ToLower() == CONTENT_TYPE)
                    {
                        return header.Value.ToLower();
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Used by watchers such as AutocompleteWatcher, so every finding carries the rule id and
        /// the response's server and application paths.
        /// </summary>
        public static FindingSensors CreateFinding(string ruleId, ResponseDefinition response)
        {
            return new FindingSensors(ruleId, response.ServerPath, response.ApplicationPath);
        }
    }
}
