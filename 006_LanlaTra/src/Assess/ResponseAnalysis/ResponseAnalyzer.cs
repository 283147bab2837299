/*
 * Turns a captured HTTP response into a list of security findings by running a fixed series of
 * rule checks against it. The constructor reads which rule ids are disabled and whether body and
 * header scanning are on, and builds three cookie watchers around the given AspnetCookieUtil.
 * Analyze runs the body rules, then the header rules. Each rule is a separate watcher that appends
 * to one shared result list, and the rules are skipped individually by id. Cookie rules are
 * grouped so that Set-Cookie headers are parsed once and the parsed list is handed to each enabled
 * cookie watcher.
 */
using DalteNo.Configurations;
using DalteNo.ExceptionUtil;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.Assess.ResponseAnalysis.Rules;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.Assess.ResponseAnalysis {
    /// <summary>
    /// Insecure HTTP Response
    /// 
    /// Categories:
    //  http://cwe.mitre.org/data/definitions/16.html
    //  https://www.owasp.org/index.php/Information_Leakage_and_Improper_Error_Handling
    //  http://capec.mitre.org/data/definitions/59.html
    /// </summary>
    public class ResponseAnalyzer : IResponseAnalyzer {

        /// <summary>
        /// Header names are lowered before they are compared with this, so the constant is lower
        /// case. The "html" value is tested as a substring, so "text/html; charset=utf-8"
        /// qualifies.
        /// </summary>
        private const string CONTENT_TYPE = "content-type";
        private const string CONTENT_TYPE_HTML = "html";

        /// <summary>
        /// Membership uses the HashSet's default case-sensitive comparison, so a configured id must
        /// match the string passed to IsRuleDisabled exactly. Duplicate ids in the setting collapse
        /// to one.
        /// </summary>
        private readonly ICollection<string> _disabledRules;
        /// <summary>
        /// Each of the three watchers is built with the same AspnetCookieUtil instance, so all
        /// three see the same session-cookie name list.
        /// </summary>
        private readonly HttpOnlyCookieWatcher _httpOnlyCookieWatcher;
        private readonly SessionCookieSecureFlagWatcher _sessionCookieSecureFlagWatcher;
        private readonly NonSessionCookieSecureFlagWatcher _nonSessionCookieSecureFlagWatcher;

        // Response analysis options
        private readonly bool _responseBodyAnalysisEnabled;
        /// <summary>
        /// Body and header analysis are gated independently, so either one can run without the
        /// other. Both flags are fixed at construction.
        /// </summary>
        private readonly bool _responseHeaderAnalysisEnabled;

        /// <summary>
        /// Set by response header analysis.  When using .NET and the framebreaking header is used we disable the
        /// clickjack response rule.
        /// </summary>
        protected bool ClickjackingDisabledByServerHeader { get; set; }

        public ResponseAnalyzer(IConfiguration config, Common.TeamServerMessages.AppCreationSettings appSettings, AspnetCookieUtil aspnetCookieUtil) {
            // When the lookup yields null, an empty set is used instead, so every rule counts as
            // enabled.
            string[] disabledRules = config.GetStringArrayValue("assess.disabled_rules", null, appSettings);
            this._disabledRules = disabledRules == null ? new HashSet<string>() : new HashSet<string>(disabledRules);

            this._responseBodyAnalysisEnabled = config.GetBoolValue("assess.enable_scan_response");
            this._responseHeaderAnalysisEnabled = config.GetBoolValue("assess.enable_scan_headers");

            _httpOnlyCookieWatcher = new HttpOnlyCookieWatcher(aspnetCookieUtil);
            _sessionCookieSecureFlagWatcher = new SessionCookieSecureFlagWatcher(aspnetCookieUtil);
            _nonSessionCookieSecureFlagWatcher = new NonSessionCookieSecureFlagWatcher(aspnetCookieUtil);
        }

        /// <summary>
        /// Some response rules must be overriden using rules defined at the server level, this function
        /// evaluates known rule overide configurations.
        /// </summary>
        /// <param name="serverHeaders">Aspnet server headers</param>
        public static bool CheckServerHeaderForFramebreaking(List<TelrarioHttpHeader> serverHeaders) {
            // With no server-level headers there is nothing that could override the rule.
            if (serverHeaders == null || serverHeaders.Count == 0) {
                return false;
            }

            // Applies the same X-Frame-Options test that the per-response clickjacking rule uses.
            // A server-level DENY or SAMEORIGIN therefore counts as frame-breaking, and the first
            // matching header is logged.
            TelrarioHttpHeader header = ClickjackingWatcher.CheckFrameBreaking(serverHeaders);
            if (header != null) {
                Logging.LogInfo("The clickjacking response rule will be disabled for this application - Framebreaking header [{0}: {1}].", header.Name, header.Value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a new list, never null: it is empty for a null response, and findings appear in
        /// the order the checks run. A disabled rule id never contributes a finding.
        /// </summary>
        public virtual List<FindingSensors> Analyze(ResponseDefinition response, string virtualPath) {

            List<FindingSensors> results = new List<FindingSensors>();

            if (response == null) {
                return results;
            }

            // The level test keeps the header loop from running at all outside Verbose, and the
            // lambdas defer building the strings.
            if (Logging.LogLevel == Common.Logs.LoggingLevel.Verbose) {
                if (response.ResponseHeaders != null) {
                    foreach (TelrarioHttpHeader h in response.ResponseHeaders) {
                        Logging.LogVerbose(() => "ResponseAnalyzer - Header: " + h.Name + "; Value: " + h.Value);
                    }
                }
                // Logs the full length and at most the first 80 characters; a 500-character body
                // logs "[500]" followed by characters 0 to 79.
                if (!string.IsNullOrEmpty(response.ResponseBody)) {
                    Logging.LogVerbose(() => $"{nameof(ResponseAnalyzer)}.{nameof(Analyze)}: " +
                        $"response[{response.ResponseBody.Length}]:{response.ResponseBody.Substring(0, System.Math.Min(response.ResponseBody.Length, 80))}...");
                }
            }

            /*
             * ResponseBodyAnalysis:
             *  - Clickjacking check
             *  - Autocomplete missing check
             *  - Parameter Pollution check
             */
            if (this._responseBodyAnalysisEnabled) {
                string contentType = GetContentType(response);

                // The null-conditional comparison is false for a null body, so a null or empty
                // body skips all three body rules.
                if (response.ResponseBody?.Length > 0) {
                    // Body rules run when the content type contains "html" and also when no type
                    // is known, because GetContentType returns an empty string then. For example,
                    // "application/json" skips them.
                    if (contentType.Contains(CONTENT_TYPE_HTML) || IsNullOrWhiteSpace(contentType)) {
                        // Clickjacking needs both conditions: no server-level override, and the
                        // rule id not disabled.
                        if (!ClickjackingDisabledByServerHeader &&
                            !IsRuleDisabled("clickjacking-control-missing")) {
                            ClickjackingWatcher.CheckResponse(response, results);
                        }
                        if (!IsRuleDisabled("autocomplete-missing")) {
                            AutocompleteWatcher.CheckResponse(response, results);
                        }
                        if (!IsRuleDisabled("parameter-pollution")) {
                            ParameterPollutionWatcher.CheckResponse(response, results);
                        }
                    }
                }
            }

            /*
             * ResponseHeaderAnalysis:
             *  - Insecure Auth Protocol Check
             *  - Cache-Control Missing
             *  - HttpOnly
             *  - Secure flag missing
             *  - Csp Header Missing
             *  - Csp Header Insecure
             *  - XSS Protection
             *  - Content-Type Missing
             *  - HSTS Header Missing
             */
            if (this._responseHeaderAnalysisEnabled) {
                if (!IsRuleDisabled("insecure-auth-protocol")) {
                    HttpAuthWatcher.CheckResponse(response, results);
                }

                if (!IsRuleDisabled("cache-controls-missing")) {
                    CacheControlWatcher.CheckResponse(response, results);
                }

                // Handles the three cookie rule ids together so Set-Cookie headers are parsed only
                // once.
                EvaluateCookieFlagRules(response, results);

                if (!IsRuleDisabled("csp-header-missing")) {
                    CspHeaderMissingWatcher.CheckResponse(response, results);
                }

                if (!IsRuleDisabled("csp-header-insecure")) {
                    CspHeaderInsecureWatcher.CheckResponse(response, results);
                }

                if (!IsRuleDisabled("xxssprotection-header-disabled")) {
                    XssProtectionHeaderWatcher.CheckResponse(response, results);
                }

                if (!IsRuleDisabled("xcontenttype-header-missing")) {
                    XContentHeaderMissingWatcher.CheckResponse(response, results);
                }

                if (!IsRuleDisabled("hsts-header-missing")) {
                    HstsHeaderWatcher.CheckResponse(response, results);
                }
            }

            return results;
        }

        /// <summary>
        /// Returns before parsing when all three cookie rules are disabled. GetAllCookies yields
        /// null when no Set-Cookie header holds a cookie with a name before '=', and then no cookie
        /// finding is made. Otherwise the same parsed list goes to each enabled watcher.
        /// </summary>
        private void EvaluateCookieFlagRules(ResponseDefinition response, List<FindingSensors> results) {
            bool httpOnly = !IsRuleDisabled("httponly");
            bool secureFlagMissing = !IsRuleDisabled("secure-flag-missing");
            bool nonSessionSecureFlagMissing = !IsRuleDisabled("cookie-header-missing-flags");

            if (!httpOnly && !secureFlagMissing && !nonSessionSecureFlagMissing) {
                return;
            }

            List<SetCookieHeader> setCookieHeaders = AspnetCookieUtil.GetAllCookies(response);

            if (setCookieHeaders == null) {
                return;
            }

            if (httpOnly) {
                _httpOnlyCookieWatcher.CheckResponse(response, setCookieHeaders, results);
            }

            if (secureFlagMissing) {
                _sessionCookieSecureFlagWatcher.CheckResponse(response, setCookieHeaders, results);
            }

            if (nonSessionSecureFlagMissing) {
                _nonSessionCookieSecureFlagWatcher.CheckResponse(response, setCookieHeaders, results);
            }
        }

        /// <summary>
        /// Checks whether a string is null, empty, or whitespace
        /// </summary>
        /// <param name="contentType">e.g. 'application/x-www-form-urlencoded'</param>
        /// <returns></returns>
        private static bool IsNullOrWhiteSpace(string contentType) {
            // The loop stops at the first non-space character. " text/html" returns false at 't',
            // while "   " scans to the end and returns true.
            if (string.IsNullOrEmpty(contentType)) {
                return true;
            }

            bool onlyWhiteSpace = true;
            for (int i = 0; i < contentType.Length; i++) {
                char c = contentType[i];
                if (!char.IsWhiteSpace(c)) {
                    onlyWhiteSpace = false;
                    break;
                }
            }

            return onlyWhiteSpace;
        }

        private bool IsRuleDisabled(string ruleName) {
            return this._disabledRules.Contains(ruleName);
        }

        /// <summary>
        /// ResponseContentType is returned unchanged, while a header value is lowered. Header names
        /// are matched by lowering them, and the first Content-Type header wins. An empty string
        /// means neither source had a type.
        /// </summary>
        private static string GetContentType(ResponseDefinition response) {
            // Prefer header to state
            if (!string.IsNullOrEmpty(response.ResponseContentType)) {
                return response.ResponseContentType;
            }

            // As an added safety check if there is no ResponseContentType
            // check the response headers for a Content-Type header
            if (response.ResponseHeaders != null) {
                foreach (TelrarioHttpHeader h in response.ResponseHeaders) {
                    if (h.Name.ToLower() == CONTENT_TYPE) {
                        return h.Value.ToLower();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Helper method that creates a finding and assigns the current app path 
        /// </summary>
        /// <param name="ruleId">the rule id that found this rule</param>
        /// <returns>a new Finding created from the rule id and application info</returns>
        public static FindingSensors CreateFinding(string ruleId, ResponseDefinition response) {
            // The watchers build their findings through this, so each finding carries its rule id
            // plus the response's server and application paths.
            return new FindingSensors(ruleId, response.ServerPath, response.ApplicationPath);
        }
    }
}
