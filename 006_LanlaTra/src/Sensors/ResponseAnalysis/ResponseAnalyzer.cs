/*
 * Produces security findings for one response. It runs rule watchers that are gated by two
 * configuration flags and by a set of disabled rule ids, then passes every finding to each sensor
 * plugin. At construction it reads the app domain configuration file and collects the custom
 * headers declared under system.webServer/httpProtocol/customHeaders. If one of them is an
 * x-frame-options header with deny or sameorigin, the clickjacking rule is switched off for the
 * life of the instance. The stored headers are appended to each response's header list before any
 * rule runs, so header rules treat them as if the server had sent them. Static helpers give the
 * watchers a shared way to build findings and read the user agent.
 */
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.SensorsMessages;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.ResponseAnalysis.Rules;

using System;
using System.Collections.Generic;
using System.Xml.XPath;
using LanlaTra.ResponseAnalysis.Rules;
using DalteNo.Wrappers;

namespace LanlaTra.Sensors.ResponseAnalysis
{
    public class ResponseAnalyzer
    {
        #region Members

        /// <summary>
        /// Compared against header names after ToLower, so any casing of the request header name
        /// matches.
        /// </summary>
        private const string USER_AGENT = "user-agent";
        private const string CONTENT_TYPE = "content-type";
        /// <summary>
        /// Matched as a substring, so a content type such as "text/html; charset=utf-8" counts as
        /// HTML.
        /// </summary>
        private const string CONTENT_TYPE_HTML = "html";
        /// <summary>
        /// Evaluated from the document root, so it selects every add element under customHeaders in
        /// a standard web.config layout.
        /// </summary>
        private const string CUSTOM_HEADERS_XPATH = "configuration/system.webServer/httpProtocol/customHeaders/add";

        /// <summary>
        /// Stays null when the config file is missing, unreadable or empty. Otherwise it holds the
        /// parsed list, which may be empty. Analyze only appends it when it is non-null.
        /// </summary>
        private List<TelrarioHttpHeader> _serverHeaders;
        private readonly List<ISensorPlugin> _sensorPlugins;
        /// <summary>
        /// Uses the default HashSet comparer, so rule ids must match exactly, including case.
        /// </summary>
        private readonly ICollection<string> _disabledRules;
        private readonly HttpOnlyCookieWatcher _httpOnlyCookieWatcher;
        private readonly SessionCookieSecureFlagWatcher _sessionCookieSecureFlagWatcher;
        private readonly NonSessionCookieSecureFlagWatcher _nonSessionCookieSecureFlagWatcher;
        private readonly bool _responseBodyAnalysisEnabled;
        private readonly bool _responseHeaderAnalysisEnabled;
        private readonly bool _isNetCore;
        private readonly IFile _file;
        #endregion // Members

        #region Properties

        /// <summary>
        /// Set once during construction. When true, Analyze skips the clickjacking-control-missing
        /// check for every response.
        /// </summary>
        public bool ClickjackingDisabledByServerHeader { get; private set; }

        #endregion // Properties

        public ResponseAnalyzer(IConfig config
          , AppCreationSettings appSettings
          , List<ISensorPlugin> sensorPlugins
          , bool isNetCore
          , AspnetCookieUtil aspnetCookieUtil
          , IFile file)
        {
            _sensorPlugins = sensorPlugins;

            // A missing setting yields null, which becomes an empty set, so no rule is disabled.
            // Duplicate ids collapse into one entry.
            var disabledRulesArray = config.GetStringArrayValue("assess.disabled_rules", (Features)null, appSettings);
            var disabledRules = disabledRulesArray == null ? new HashSet<string>() : new HashSet<string>(disabledRulesArray);
            _disabledRules = disabledRules;

            // response settings
            _responseBodyAnalysisEnabled = config.GetBoolValue("assess.enable_scan_response", (Features)null, (AppCreationSettings)null);
            // Both analysis flags are read with null AppCreationSettings, unlike the
            // disabled-rules lookup above.
            _responseHeaderAnalysisEnabled = config.GetBoolValue("assess.enable_scan_headers", (Features)null, (AppCreationSettings)null);

            _isNetCore = isNetCore;
            _file = file;
            // All three cookie watchers share the one cookie utility passed in.
            _httpOnlyCookieWatcher = new HttpOnlyCookieWatcher(aspnetCookieUtil);
            _sessionCookieSecureFlagWatcher = new SessionCookieSecureFlagWatcher(aspnetCookieUtil);
            _nonSessionCookieSecureFlagWatcher = new NonSessionCookieSecureFlagWatcher(aspnetCookieUtil);

            // Must run after _file is assigned, because it reads the config file through _file.
            InitializeServerHeaders();
        }

        /// <summary>
        /// When ASP .NET starts up, we should look at the web.config file and create a list of any response headers the site owner has
        /// put there.
        /// These values will be passed to all the "response analyzers" and used for evaluating rules.
        /// </summary>
        /// <remarks>
        /// If a custom header is set in web.config which matches a response header that would have otherwise triggered
        /// a response rule (e.g. "X-XSS-Protection: 0"), there is probably a valid reason to configure that in web.config.
        /// Given this situation, it is best that we not fire that response rule.
        /// </remarks>
        private void InitializeServerHeaders()
        {
            var fileName = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            string configText = null;

            // If the file is absent, configText stays null and no server headers are recorded.
            if (_file.Exists(fileName))
            {
                Logging.LogDebug(() => $"Initializing server headers from the web.config located at '{fileName}'.");
                try
                {
                    // A read failure is logged and swallowed, so construction still completes
                    // without server headers.
                    configText = _file.ReadAllText(fileName);
                }
                catch(Exception ex)
                {
                    Logging.LogError($"Error reading system.webServer from '{fileName}'. " +
                        $"The agent won't recognize response headers set in the web.config. {ex}");
                }
            }
            else
            {
                Logging.LogWarning($"The app domain configuration file does not exist at '{fileName}'. " +
                    "The agent won't recognize response headers set in the web.config. This is informative only, no action is required.");
            }

            // Skipped for null or empty text. In that case ClickjackingDisabledByServerHeader
            // keeps its default of false.
            if (!string.IsNullOrEmpty(configText))
            {
                _serverHeaders = GetServerHeaders(configText);
                ClickjackingDisabledByServerHeader = CheckServerHeaderForFramebreaking(_serverHeaders);
            }
        }

        /// <summary>
        /// Parse errors are caught and logged rather than thrown. Any headers added before the
        /// failure are still returned, and otherwise the list is empty.
        /// </summary>
        public static List<TelrarioHttpHeader> GetServerHeaders(string xml)
        {
            var serverHeaders = new List<TelrarioHttpHeader>();

            try
            {
                using (var reader = XmlUtils.CreateSafeXmlReader(xml))
                {
                    var doc = new XPathDocument(reader);
                    var nav = doc?.CreateNavigator();
                    var nodeIterator = nav?.Select(CUSTOM_HEADERS_XPATH);

                    if (nodeIterator.Count > 0)
                    {
                        while (nodeIterator.MoveNext())
                        {
                            var name = nodeIterator.Current?.GetAttribute("name", "");
                            var value = nodeIterator.Current?.GetAttribute("value", "");
                            // Entries missing a name, or whose value is empty, are ignored. For
                            // example, value="" adds nothing.
                            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                            {
                                serverHeaders.Add(new TelrarioHttpHeader(name, value));
                                Logging.LogDebug("Adding custom server header to ResponseAnalyzer {0}: {1}", name, value);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logging.LogError("Error parsing web.config XML. The agent won't recognize respone headers set in the web.config - {0}", ex);
            }
            return serverHeaders;
        }

        /// <summary>
        /// Returns false for a null or empty list. Otherwise it returns true only when
        /// ClickjackingWatcher finds an x-frame-options header with deny or sameorigin, and it logs
        /// that header at INFO.
        /// </summary>
        public static bool CheckServerHeaderForFramebreaking(List<TelrarioHttpHeader> serverHeaders)
        {
            if (serverHeaders == null || serverHeaders.Count == 0)
            {
                return false;
            }

            var clickjackHeader = ClickjackingWatcher.CheckFrameBreaking(serverHeaders);
            if (clickjackHeader != null)
            {
                Logging.LogAlways(LoggingLevel.INFO, "The clickjacking response rule will be disabled for this application - Framebreaking header [{0}: {1}].",
                    clickjackHeader.Name, clickjackHeader.Value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null response returns an empty list and no plugin is called. Note that the server
        /// headers are appended into the caller's own header list. If that list is null they are
        /// not added, and analysing the same response twice appends them twice.
        /// </summary>
        public List<FindingSensors> Analyze(ResponseDefinition response, string virtualPath)
        {
            var results = new List<FindingSensors>();

            if (response is null)
                return results;

            if (_serverHeaders != null)
            {
                response.ResponseHeaders?.AddRange(_serverHeaders);
            }

            // The header and body dump is built only at TRACE level. The body preview is capped at
            // 80 characters: a 200-character body logs "response[200]:" followed by its first 80
            // characters.
            if (Logging.LogLevel == LoggingLevel.TRACE)
            {
                // log the headers and body structure
                if (response.ResponseHeaders != null)
                {
                    foreach (var header in response.ResponseHeaders)
                    {
                        Logging.Log(LoggingLevel.TRACE, () => $"ResponseAnalyzer - Header: {header.Name}" +
                                                                  $"; Value: {header.Value}");
                    }
                }

                if (!string.IsNullOrEmpty(response.ResponseBody))
                {
                    Logging.Log(LoggingLevel.TRACE, () => $"{nameof(ResponseAnalyzer)}.{nameof(Analyze)}: " +
                                                              $"response[{response.ResponseBody.Length}]:" +
                                                              $"{response.ResponseBody.Substring(0, Math.Min(response.ResponseBody.Length, 80))}...");
                }
            }

            // body rules
            if (_responseBodyAnalysisEnabled)
            {
                // Never null, because GetContentType falls back to an empty string, so the
                // Contains call below cannot fail on null.
                string contentType = GetContentType(response);

                // only evaluate HTML pages
                if (response.ResponseBody?.Length > 0
                    && (contentType.Contains(CONTENT_TYPE_HTML) || IsNullOrWhiteSpace(contentType)))
                {
                    // Both the web.config frame-breaking header and the disabled-rules set can
                    // suppress this rule.
                    if (!ClickjackingDisabledByServerHeader && !IsRuleDisabled("clickjacking-control-missing"))
                    {
                        ClickjackingWatcher.CheckResponse(response, results);
                    }

                    if (!IsRuleDisabled("autocomplete-missing"))
                    {
                        AutocompleteWatcher.CheckResponse(response, results);
                    }

                    if (!IsRuleDisabled("parameter-pollution"))
                    {
                        ParameterPollutionWatcher.CheckResponse(response, results);
                    }
                }
            }

            if (_responseHeaderAnalysisEnabled)
            {
                // Session rewriting is evaluated only when not running on .NET Core, and it is the
                // only rule that receives virtualPath.
                if (!_isNetCore && !IsRuleDisabled("session-rewriting"))
                {
                    SessionRewriteWatcher.CheckResponse(response, results, virtualPath);
                }
                
                if (!IsRuleDisabled("insecure-auth-protocol"))
                {
                    HttpAuthWatcher.CheckResponse(response, results);
                }

                if (!IsRuleDisabled("cache-controls-missing"))
                {
                    CacheControlWatcher.CheckResponse(response, results);
                }

                // Checks its own three rule ids, so it is not wrapped in an IsRuleDisabled test.
                EvaluateCookieFlagRules(response, results);

                if (!IsRuleDisabled("csp-header-missing"))
                {
                    CspHeaderMissingWatcher.CheckResponse(response, results);
                }

                if (!IsRuleDisabled("csp-header-insecure"))
                {
                    CspHeaderInsecureWatcher.CheckResponse(response, results);
                }

                if (!IsRuleDisabled("xxssprotection-header-disabled"))
                {
                    XxssProtectionHeaderWatcher.CheckResponse(response, results);
                }

                if (!IsRuleDisabled("xcontenttype-header-missing"))
                {
                    XContentHeaderMissingWatcher.CheckResponse(response, results);
                }

                if (!IsRuleDisabled("hsts-header-missing"))
                {
                    HstsHeaderWatcher.CheckResponse(response, results);
                }
            }

            // Plugins run only after every rule has finished. Each finding goes to every plugin in
            // list order, and the same list is then returned.
            foreach (var finding in results)
            {
                foreach (var plugin in _sensorPlugins)
                {
                    plugin.ProcessFinding(finding);
                }
            }
            return results;
        }

        /// <summary>
        /// When all three cookie rules are disabled it returns early, before fetching cookies.
        /// </summary>
        private void EvaluateCookieFlagRules(ResponseDefinition response, List<FindingSensors> results)
        {
            var evaluateHttpOnlyFlag = !IsRuleDisabled("httponly");
            var evaluateSessionCookieFlag = !IsRuleDisabled("secure-flag-missing");
            var evaluateNonSessionCookieFlag = !IsRuleDisabled("cookie-header-missing-flags");

            if (!evaluateHttpOnlyFlag && !evaluateSessionCookieFlag && !evaluateNonSessionCookieFlag)
            {
                return;
            }

            // A null result means no cookie rule runs for this response.
            var cookies = AspnetCookieUtil.GetAllCookies(response);

            // null is returned if nothing was found or most of the configuration was missing.
            if (cookies == null)
            {
                return;
            }

            if (evaluateHttpOnlyFlag)
            {
                _httpOnlyCookieWatcher.CheckResponse(response, cookies, results);
            }

            if (evaluateSessionCookieFlag)
            {
                _sessionCookieSecureFlagWatcher.CheckResponse(response, cookies, results);
            }

            if (evaluateNonSessionCookieFlag)
            {
                _nonSessionCookieSecureFlagWatcher.CheckResponse(response, cookies, results);
            }
        }

        /// <summary>
        /// Returns true for null, empty or all-whitespace input. For example, "  " gives true,
        /// while " text" stops at the first non-whitespace character and gives false.
        /// </summary>
        private static bool IsNullOrWhiteSpace(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return true;
            }

            bool whiteSpace = true;
            for (int i = 0; i < contentType.Length; i++)
            {
                if (!char.IsWhiteSpace(contentType[i]))
                {
                    whiteSpace = false;
                    break;
                }
            }

            return whiteSpace;
        }

        /// <summary>
        /// Exact, case-sensitive lookup in the configured set.
        /// </summary>
        private bool IsRuleDisabled(string ruleName)
        {
            return _disabledRules.Contains(ruleName);
        }

        /// <summary>
        /// ResponseContentType wins when it is set and is returned as given. Otherwise the value of
        /// the first header named content-type in any casing is returned lowercased. If neither
        /// exists, the result is an empty string, which the caller treats as blank.
        /// </summary>
        private static string GetContentType(ResponseDefinition response)
        {
            if (!string.IsNullOrEmpty(response.ResponseContentType))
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
        /// Returns the value of the first request header named user-agent in any casing, unchanged.
        /// Returns null when there are no request headers or no match.
        /// </summary>
        public static string GetUserAgent(ResponseDefinition response)
        {
            if (response.RequestHeaders != null)
            {
                foreach (var header in response.RequestHeaders)
                {
                    if (header.Name != null && header.Name.ToLower() == USER_AGENT)
                    {
                        return header.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The rule id is passed through as given. The location comes from the response's
        /// ServerPath and ApplicationPath.
        /// </summary>
        public static FindingSensors CreateFinding(string ruleId, ResponseDefinition response)
        {
            return new FindingSensors(ruleId, response.ServerPath, response.ApplicationPath);
        }
    }
}
