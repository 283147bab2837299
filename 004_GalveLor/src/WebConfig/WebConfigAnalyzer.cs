/*
 * Runs a fixed set of web.config security rules over every config file of one application.
 * AnalyzeApplicationWebConfigFiles finds the files, logs a legacy trust setting, and calls Analyze
 * on each file. Analyze evaluates each rule, falls back to XML-only evaluation when the
 * configuration API fails, and then checks location entries with the location-aware rules. After
 * all files are done, the X-Powered-By rule runs once over the whole set.
 * CustomizeForApplicationRuleSettings builds a second analyzer that holds the same rule objects
 * minus the disabled ones.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using GalveLor.ServerConfig;
using GalveLor.WebConfig.Rules;
using DalteNo.Logs;
using System;
using System.Configuration;

namespace GalveLor.WebConfig
{
    public class WebConfigAnalyzer
    {
        /// <summary>
        /// This rule is kept apart from configFileRules because it is evaluated once per
        /// application across all configs, not once per file.
        /// </summary>
        private readonly XPoweredByHeaderEnabledRule server_header_rule;
        /// <summary>
        /// Not readonly, because CustomizeForApplicationRuleSettings swaps this list on the
        /// analyzer it creates.
        /// </summary>
        private List<BaseWebConfigRule> configFileRules = new List<BaseWebConfigRule>();

        /// <summary>
        /// Registers 26 rules. Analyze runs them in this order, so findings for one file come out
        /// in this order too.
        /// </summary>
        public WebConfigAnalyzer(IApplicationHostConfig applicationHostConfig)
        {
            configFileRules.Add(new AuthorizationCheckRule());
            configFileRules.Add(new CustomErrorsRule());
            configFileRules.Add(new CompileDebugRule());
            configFileRules.Add(new CheckEventValidation());
            configFileRules.Add(new FormsAuthProtectionRule());
            configFileRules.Add(new FormsAuthRedirectRule());
            configFileRules.Add(new FormsAuthSSLRule());
            configFileRules.Add(new HttpOnlyDisabledRule());
            configFileRules.Add(new CacheControlHeaderRule());
            configFileRules.Add(new HeaderCheckingDisabledRule());
            configFileRules.Add(new MaxRequestLengthRule());
            configFileRules.Add(new VersionHeaderRule());
            configFileRules.Add(new WeakMembershipConfigRule());
            configFileRules.Add(new PlaintextConnStringsRule());
            configFileRules.Add(new RequestValidationRule());
            configFileRules.Add(new RoleMgrCookieProtectionRule());
            configFileRules.Add(new RoleMgrCookieSSLRule());
            configFileRules.Add(new SessionRegenRule());
            configFileRules.Add(new SessionRewriteRule());
            configFileRules.Add(new SessionTimeoutRule());
            configFileRules.Add(new TraceEnabledRule());
            configFileRules.Add(new ViewstateEncryptionRule());
            configFileRules.Add(new ViewstateValidationRule());
            configFileRules.Add(new WCFExceptionRule());
            configFileRules.Add(new WCFMetaDataEnabledRule());
            configFileRules.Add(new WCFReplayDetectionRule());

            server_header_rule = new XPoweredByHeaderEnabledRule(applicationHostConfig);
        }

        /// <summary>
        /// Holds only the given rules and creates no header rule.
        /// </summary>
        public WebConfigAnalyzer(bool unitTest, params BaseWebConfigRule[] rules)
        {
            configFileRules.AddRange(rules);
        }

        public void AnalyzeApplicationWebConfigFiles(FileAnalysisSettings settings, List<string> appSubdirectories, List<FindingDTM> findings)
        {
            // Yields the root web.config first and then the subdirectory configs, linked to their
            // parents. If the physical directory no longer exists, the list is empty.
            var wConfigs = WebConfigFinder.GetWebConfigsForApp(settings.PhysicalPath, settings.VirtualPath, appSubdirectories);

            // Only logs a warning. Analysis goes on even when a legacy trust setting is found.
            ValidateFileTrust(settings.PhysicalPath, wConfigs);

            foreach (var webConfigWrapper in wConfigs)
            {
                // Set before Analyze so the wrapper carries the framework version while the rules
                // evaluate it.
                webConfigWrapper.FrameworkVersion = settings.FrameworkVersion;
                var analyzeResults = Analyze(webConfigWrapper);

                findings.AddRange(analyzeResults);
            }

            // Runs after all per-file findings are in and receives the full list of configs.
            server_header_rule.Evaluate(settings, findings, wConfigs);
        }

        /// <summary>
        /// Stops at the first config whose trust section has LegacyCasModel set and reports only
        /// that file's path.
        /// </summary>
        private static void ValidateFileTrust(string appPhysicalPath, List<WebConfigWrapper> webConfigs)
        {
            var legacyCasModel = false;
            var locationOfLegacyCas = string.Empty;
            foreach (var wConfig in webConfigs)
            {
                if (wConfig.GetTrustSection().LegacyCasModel)
                {
                    legacyCasModel = true;
                    locationOfLegacyCas = wConfig.GetFilePath();
                    break;
                }
            }

            if (legacyCasModel)
            {
                Logging.LogWarning(
                    $"Application '{appPhysicalPath}' has <trust legacyCasModel=\"true\" /> in webConfig:'{locationOfLegacyCas}'.  " +
                    $"Telrario cannot instrument this application. Please add this AppPool to the Telrario blacklist - https://docs.agent-vendor.example/installation-netconfig.html#pool");
            }
        }

        /// <summary>
        /// Create a Web.Config Analyzer and apply customizations to it based on the Application Rule settings.
        /// </summary>
        public WebConfigAnalyzer CustomizeForApplicationRuleSettings(FileAnalysisSettings settings, IApplicationHostConfig hostConfig)
        {
            // With null settings this list is empty and every rule is kept.
            var disabledRules = GatherDisabledRules(settings);
            // Built with the given host config, so its header rule uses it. Its default rules are
            // then replaced by the filtered list, which keeps the original order.
            var customWebConfigAnalyzer = new WebConfigAnalyzer(hostConfig);
            var newConfigFileRules = new List<BaseWebConfigRule>();
            foreach (var webConfigRule in configFileRules)
            {
                // Matching is by exact rule Name. A name listed twice, such as "compilation-debug"
                // from both the settings and IIS Express, only needs to match once.
                if (disabledRules.Contains(webConfigRule.Name))
                {
                    continue;
                }
                newConfigFileRules.Add(webConfigRule);
            }
            customWebConfigAnalyzer.configFileRules = newConfigFileRules;
            return customWebConfigAnalyzer;
        }
        /// <summary>
        /// Gathers the rules disabled in the settings. The compilation-debug rule is always disabled for IIS Express.
        /// </summary>
        private static List<string> GatherDisabledRules(FileAnalysisSettings files)
        {
            var disabledRules = new List<string>();
            if (files != null)
            {
                if (files.DisabledRules != null)
                {
                    disabledRules.AddRange(files.DisabledRules);
                }
                // This adds "compilation-debug" even if the settings already list it. Duplicates
                // are harmless because callers only test membership.
                if (files.IsIISExpress)
                {
                    //IIS Express always disables compilation-debug
                    disabledRules.Add("compilation-debug");
                }
            }
            return disabledRules;
        }

        /// <summary>
        /// Runs all <see cref="BaseWebConfigRule"/>s on a given <see cref="WebConfigWrapper"/>.
        /// </summary>
        /// <param name="webConfigWrapper"><see cref="WebConfigWrapper"/> representing the physical .config file on disk.</param>
        /// <returns>
        /// List of the <see cref="FindingDTM"/>s representing each rule violation.
        /// </returns>
        public List<FindingDTM> Analyze(WebConfigWrapper webConfigWrapper)
        {
            // Every rule writes into this one list. Findings added before a rule throws stay in
            // it.
            var returnResults = new List<FindingDTM>();
            foreach (var rule in configFileRules)
            {
                try
                {
                    // A ConfigurationErrorsException sends the rule to its XML-only path. Any
                    // other exception, and any failure in the fallback, is logged, and the loop
                    // moves on to the next rule.
                    rule.Evaluate(webConfigWrapper, returnResults);
                }
                catch (ConfigurationErrorsException)
                {
                    try
                    {
                        rule.EvaluateWithOnlyXml(webConfigWrapper, returnResults);
                    }
                    catch (Exception exception)
                    {
                        Logging.LogError("Error analyzing config file '{0}'.  Error:'{1}'.", webConfigWrapper.GetFilePath(), exception);
                    }
                }
                catch (Exception exception)
                {
                    Logging.LogError("Error analyzing config file '{0}'.  Error:'{1}'.", webConfigWrapper.GetFilePath(), exception);
                }
            }

            // Evaluate any rules that are applicable to the location node.
            if (webConfigWrapper.GetLocations().Count > 0)
            {
                // Locations are evaluated only when the configuration API reports some and a read
                // of the file confirms a location node exists.
                if (webConfigWrapper.VerifyHasNodeByFileRead(SectionName.Location))
                {
                    var locations = webConfigWrapper.GetLocations();
                    EvaluateConfigLocations(returnResults, webConfigWrapper.GetVirtualFilePath(), locations);
                }
            }

            return returnResults;
        }

        /// <summary>
        /// Only rules whose AppliesToLocations returns true run here. A
        /// ConfigurationErrorsException is swallowed with no XML fallback. Other exceptions are not
        /// caught and pass out of Analyze.
        /// </summary>
        private void EvaluateConfigLocations(List<FindingDTM> result, string virtualPath, LocationsConfigWrapper locations)
        {
            foreach (LocationWrapper location in locations)
            {
                // Opened once per location and shared by all the location-aware rules.
                var locationConfig = location.GetConfiguration(virtualPath);
                foreach (var rule in configFileRules)
                {
                    if (rule.AppliesToLocations())
                    {
                        try
                        {
                            rule.Evaluate(locationConfig, result);
                        }
                        catch (ConfigurationErrorsException) //We don't read the xml config files for locations
                        {
                        }
                    }
                }
            }
        }
    }
}
