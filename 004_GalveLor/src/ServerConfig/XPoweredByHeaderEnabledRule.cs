/*
 * Reports an "x-powered-by-header" finding when the X-Powered-By header is in effect for an
 * application. Evaluate picks the root web.config from the list and checks two header sets: the
 * host-level set from the IApplicationHostConfig, and the set that web.config's
 * GetWebServerCustomHeaders returns when given those host headers. It adds at most one finding to
 * the result list. The finding points at applicationHost.config when the host set has the header
 * and the web.config does not return a set without it. Otherwise it points at the web.config if
 * the web.config's set contains the header.
 */
using DalteNo;
using DalteNo.TeamServerMessages.Finding;
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;

namespace GalveLor.ServerConfig
{
    using GalveLor.WebConfig;

    /// <summary>
    /// Returns a finding if X-Powered-By header is enabled
    /// </summary>
    public class XPoweredByHeaderEnabledRule
    {
        /// <summary>
        /// Matched against header names ignoring case, so "x-powered-by" also counts.
        /// </summary>
        private const string XPoweredByHeader = "X-Powered-By";

        /// <summary>
        /// Supplies the host-level custom headers and file path, and its headers are passed into
        /// each GetWebServerCustomHeaders call.
        /// </summary>
        private readonly IApplicationHostConfig applicationHostConfig;

        /// <summary>
        /// Initializes a new instance of the <see cref="XPoweredByHeaderEnabledRule"/> class
        /// </summary>
        /// <param name="applicationHostConfig">The host level web.config. 
        /// Evaluated for custom header containing X-Powered-By</param>
        public XPoweredByHeaderEnabledRule(IApplicationHostConfig applicationHostConfig)
        {
            this.applicationHostConfig = applicationHostConfig;
        }

        /// <summary>
        /// Runs the evaluation and returns a finding if X-Powered-By header is enabled
        /// </summary>
        /// <param name="settings">Settings for this rule</param>
        /// <param name="result">The findings from the evaluation</param>
        /// <param name="webConfigFiles">The web.config files of the application</param>
        public void Evaluate(FileAnalysisSettings settings, List<FindingDTM> result, List<WebConfigWrapper> webConfigFiles)
        {
            if (!settings.AssessmentEnabled)
            {
                return;
            }

            if (!settings.ShouldBeAnalyzed)
            {
                return;
            }

            // Settings can switch this rule off using the same id that the finding's RuleId uses;
            // a null list means no rules are disabled.
            if (settings.DisabledRules != null && settings.DisabledRules.Contains("x-powered-by-header"))
            {
                return;
            }

            // Null when no file in the list is an application root web.config; the helpers below
            // then return false.
            var webConfig = GetWebConfig(webConfigFiles);
            // Example: the host adds X-Powered-By and the web.config's set lacks it, so
            // WebFarmInOnlyWebConfig is true and no host finding is made; with no root web.config,
            // the host finding is made.
            if (AppIsWebfarmInAppHostConfig() && !WebFarmInOnlyWebConfig(webConfig))
            {
                // Returning here keeps the same header from being reported a second time against
                // the web.config.
                CreateAndBubbleFinding(settings, applicationHostConfig.CustomHeaders.Xml, applicationHostConfig.FilePath, result);
                return;
            }

            // Reached when the host set lacks the header or the web.config's set drops it; only in
            // the first case can this check succeed.
            if (HasWebFarmInWebConfig(webConfig))
            {
                var customHeaders = webConfig.GetWebServerCustomHeaders(applicationHostConfig.CustomHeaders);
                CreateAndBubbleFinding(settings, customHeaders.Xml, webConfig.GetFilePath(), result);
            }
        }

        private void CreateAndBubbleFinding(FileAnalysisSettings settings, string snippet, string path, List<FindingDTM> result)
        {
            var finding = new FindingDTM { RuleId = "x-powered-by-header" };
            var currentSnippet = SnippetUtil.CreateSnippet(snippet);
            var location = path;
            finding.Properties = new Dictionary<string, string> { { "path", location } };
            // An empty snippet is left out of Properties rather than stored as an empty value.
            if (!string.IsNullOrEmpty(currentSnippet))
            {
                finding.Properties.Add("snippet", currentSnippet);
            }

            Logging.LogDebug(() => "Server config trace found for app:" + settings.PhysicalPath + ". Rule:" + finding.RuleId + " in '" + location + "'. Snippet:" + currentSnippet);
            result.Add(finding);
        }

        #region Private Methods

        private bool AppIsWebfarmInAppHostConfig()
        {
            var headers = applicationHostConfig.CustomHeaders;

            // Guards an IApplicationHostConfig whose CustomHeaders is null; ApplicationHostWrapper
            // itself falls back to an empty collection when parsing throws.
            if (headers == null)
            {
                return false;
            }

            return HasWebFarmHeader(applicationHostConfig.CustomHeaders.EffectiveHeaders);
        }

        /// <summary>
        /// Determines if the X-Powered-By header exists in the Effective Headers
        /// </summary>
        /// <param name="customHeaders">A enumerable of KeyValuePair</param>
        /// <returns>bool</returns>
        private static bool HasWebFarmHeader(Dictionary<string, string> customHeaders)
        {
            // A linear scan is used instead of ContainsKey because EffectiveHeaders is built with
            // the default case-sensitive comparer.
            foreach (var kv in customHeaders)
            {
                if (string.Equals(kv.Key, XPoweredByHeader, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private bool WebFarmInOnlyWebConfig(WebConfigWrapper webConfig)
        {
            if (webConfig == null)
            {
                return false;
            }

            var customHeaders = webConfig.GetWebServerCustomHeaders(applicationHostConfig.CustomHeaders);
            if (customHeaders == null)
            {
                return false;
            }

            // True only when a root web.config exists and its set lacks X-Powered-By, which
            // cancels the host-level header for this app.
            return !HasWebFarmHeader(customHeaders.EffectiveHeaders);
        }

        private bool HasWebFarmInWebConfig(WebConfigWrapper webConfig){

            if(webConfig == null){

                return false;

            }

            CustomHeadersCollection appHostHeaders = webConfig.GetWebServerCustomHeaders(applicationHostConfig.CustomHeaders);

            if(appHostHeaders == null){

                return false;

            }

            return HasWebFarmHeader(appHostHeaders.EffectiveHeaders);

        }

        /// <summary>
        /// FirstOrDefault takes the first root web.config in list order and yields null when there
        /// is none.
        /// </summary>
        private WebConfigWrapper GetWebConfig(List<WebConfigWrapper> webConfigFiles) => webConfigFiles.FirstOrDefault(webConfig => webConfig.IsApplicationRootWebConfig());

        #endregion Private Methods
    }
}
