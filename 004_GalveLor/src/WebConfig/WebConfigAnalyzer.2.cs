/*
 * Runs a fixed set of web.config rules over every configuration file of one application and
 * gathers the findings they report. AnalyzeApplicationWebConfigFiles asks WebConfigFinder for the
 * root and subdirectory wrappers, logs a warning when a file turns on the legacy CAS model, stamps
 * each wrapper with the application's framework version and appends the findings of Analyze to the
 * caller's list. Analyze gives each rule the typed configuration first and falls back to raw XML
 * when the configuration system rejects a section. It then runs the location-aware rules again on
 * each location element. CustomizeForApplicationRuleSettings returns a separate analyzer that
 * holds only the rules the settings leave enabled.
 */
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace GalveLor.WebConfig
{
    public class WebConfigAnalyzer
    {
        /// <summary>
        /// Rules run in this order, so their findings are appended in this order too. The copy
        /// built by CustomizeForApplicationRuleSettings replaces this whole list.
        /// </summary>
        private List<BaseWebConfigRule> _webConfigRules = new List<BaseWebConfigRule>();

        /// <summary>
        /// Every new analyzer starts with the full rule list, and any filtering is done afterwards
        /// on a copy.
        /// </summary>
        public WebConfigAnalyzer()
        {
            _webConfigRules.Add(new Rules.AuthorizationCheckRule());
            _webConfigRules.Add(new Rules.CustomErrorsRule());
            _webConfigRules.Add(new Rules.CompileDebugRule());
            _webConfigRules.Add(new Rules.CheckEventValidation());
            _webConfigRules.Add(new Rules.FormsAuthProtectionRule());
            _webConfigRules.Add(new Rules.FormsAuthRedirectRule());
            _webConfigRules.Add(new Rules.FormsAuthSSLRule());
            _webConfigRules.Add(new Rules.HttpOnlyDisabledRule());
            _webConfigRules.Add(new Rules.CacheControlHeaderRule());
            _webConfigRules.Add(new Rules.HeaderCheckingDisabledRule());
            _webConfigRules.Add(new Rules.MaxRequestLengthRule());
            _webConfigRules.Add(new Rules.VersionHeaderRule());
            _webConfigRules.Add(new Rules.WeakMembershipConfigRule());
            _webConfigRules.Add(new Rules.PlaintextConnStringsRule());
            _webConfigRules.Add(new Rules.RequestValidationRule());
            _webConfigRules.Add(new Rules.RoleMgrCookieProtectionRule());
            _webConfigRules.Add(new Rules.RoleMgrCookieSSLRule());
            _webConfigRules.Add(new Rules.SessionRegenRule());
            _webConfigRules.Add(new Rules.SessionRewriteRule());
            _webConfigRules.Add(new Rules.SessionTimeoutRule());
            _webConfigRules.Add(new Rules.TraceEnabledRule());
            _webConfigRules.Add(new Rules.ViewstateEncryptionRule());
            _webConfigRules.Add(new Rules.ViewstateValidationRule());
            _webConfigRules.Add(new Rules.WCFExceptionRule());
            _webConfigRules.Add(new Rules.WCFMetaDataEnabledRule());
            _webConfigRules.Add(new Rules.WCFReplayDetectionRule());
        }

        /// <summary>
        /// Findings are appended to the caller's list, which is not cleared here, so repeated calls
        /// accumulate. appSubdirectories is passed on to WebConfigFinder, which joins each entry
        /// directly with "web.config", so each entry must end with a path separator.
        /// </summary>
        public void AnalyzeApplicationWebConfigFiles(FileAnalysisSettings settings, List<String> appSubdirectories, List<FindingDTM> findings)
        {
            List<WebConfigWrapper> WebConfigs = WebConfigFinder.GetWebConfigsForApp(settings.PhysicalPath, settings.VirtualPath, appSubdirectories);
            // The legacy CAS check only writes a log entry, and analysis of the same files still
            // goes ahead.
            CheckWebConfigFilesForLegacyCasModelSetting(settings.PhysicalPath, WebConfigs);
            foreach (WebConfigWrapper wcw in WebConfigs)
            {
                // This overrides the wrapper's default of 4.0 with the version from the settings
                // before any rule runs.
                wcw.FrameworkVersion = settings.FrameworkVersion;
                List<FindingDTM> temp = Analyze(wcw);
                findings.AddRange(temp);
            }
        }

        /// <summary>
        /// Scans the files in list order and reports only the first one whose trust element has
        /// legacyCasModel equal to "true", compared without regard to case. A file with no trust
        /// element yields a null OuterXml, which VerifyAttributeValue treats as no match.
        /// </summary>
        private static void CheckWebConfigFilesForLegacyCasModelSetting(String appPhysicalPath, List<WebConfigWrapper> webConfigFiles)
        {
            Boolean found = false;
            String webConfigWithLegacyCasModelSetting = String.Empty;
            foreach (WebConfigWrapper wcw in webConfigFiles)
            {
                // Mono's TrustSection has no LegacyCasModel property and rejects the attribute, so
                // the attribute is read from the file's own trust element.
                if (wcw.VerifyAttributeValue(wcw.SelectNodeForPath("/configuration/system.web/trust")?.OuterXml, "legacyCasModel", "true"))
                {
                    found = true;
                    webConfigWithLegacyCasModelSetting = wcw.GetFilePath();
                    break;
                }
            }

            if (found)
            {
                Logging.LogWarning(String.Format("Application '{0}' has <trust legacyCasModel=\"true\" /> in webConfig:'{1}'.  Vigil cannot instrument this application. Please add this AppPool to the Vigil blacklist - https://docs.vigil.example/installation-netconfig.html#pool", appPhysicalPath, webConfigWithLegacyCasModelSetting));
            }
        }

        /// <summary>
        /// Leaves this analyzer unchanged, and the returned analyzer shares the same rule instances
        /// rather than copies of them. Names are matched with List.Contains, which is an exact,
        /// case-sensitive comparison, so a disabled entry "Compilation-Debug" would not remove a
        /// rule named "compilation-debug".
        /// </summary>
        public WebConfigAnalyzer CustomizeForApplicationRuleSettings(FileAnalysisSettings settings)
        {
            List<string> disabledRules = GetDisabledRulesFromSettings(settings);
            // The constructor fills a full rule list here, and that list is discarded when the
            // filtered list is assigned below.
            WebConfigAnalyzer retVal = new WebConfigAnalyzer();
            List<BaseWebConfigRule> allowedRules = new List<BaseWebConfigRule>();
            foreach (BaseWebConfigRule rule in _webConfigRules)
            {
                if (!disabledRules.Contains(rule.Name))
                {
                    allowedRules.Add(rule);
                }
            }

            retVal._webConfigRules = allowedRules;
            return retVal;
        }

        /// <summary>
        /// Null settings or null DisabledRules give an empty list, so every rule stays enabled.
        /// Under IIS Express the name "compilation-debug" is added even if it is already present,
        /// which does no harm because the list is only searched.
        /// </summary>
        private static List<string> GetDisabledRulesFromSettings(FileAnalysisSettings settings)
        {
            List<string> disabledRules = new List<string>();
            if (settings != null)
            {
                if (settings.DisabledRules != null)
                {
                    disabledRules.AddRange(settings.DisabledRules);
                }

                if (settings.IsIISExpress)
                {
                    disabledRules.Add("compilation-debug");
                }
            }

            return disabledRules;
        }

        /// <summary>
        /// Every rule writes into the one result list. A failure in one rule is logged and the loop
        /// moves on, so one bad section does not hide the findings of the other rules.
        /// </summary>
        public List<FindingDTM> Analyze(WebConfigWrapper webConfigWrapper)
        {
            List<FindingDTM> retVal = new List<FindingDTM>();

            foreach (BaseWebConfigRule rule in _webConfigRules)
            {
                try
                {
                    rule.Evaluate(webConfigWrapper, retVal);
                }
                catch (ConfigurationErrorsException)
                {
                    // This can happen when a child web.config is not allowed to define a section
                    // Try to look at it as an xml
                    try
                    {
                        rule.EvaluateWithOnlyXml(webConfigWrapper, retVal);
                    }
                    catch (Exception ex)
                    {
                        Logging.LogError("Error analyzing config file '{0}'.  Error:'{1}'.", webConfigWrapper.GetFilePath(), ex);
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogError("Error analyzing config file '{0}'.  Error:'{1}'.", webConfigWrapper.GetFilePath(), ex);
                }
            }

            // Location rules run only when the configuration reports at least one location and the
            // raw file holds a /configuration/location element. If either is missing, no location
            // findings are added.
            if (webConfigWrapper.GetLocations().Count > 0 && webConfigWrapper.VerifyHasNodeByFileRead(SectionName.Location))
            {
                LocationsConfigWrapper locations = webConfigWrapper.GetLocations();
                CheckLocations(retVal, webConfigWrapper.GetVirtualFilePath(), locations);
            }

            return retVal;
        }

        /// <summary>
        /// Each location gets its own wrapper from LocationWrapper.GetConfiguration and is checked
        /// only by rules whose AppliesToLocations returns true. Unlike Analyze, this method drops a
        /// ConfigurationErrorsException without logging it and without an XML fallback, and it does
        /// not catch exceptions of other types.
        /// </summary>
        private void CheckLocations(List<FindingDTM> result, string virtualPath, LocationsConfigWrapper locations)
        {
            foreach (LocationWrapper location in locations)
            {
                WebConfigWrapper webConfigWrapper = location.GetConfiguration(virtualPath);

                foreach (BaseWebConfigRule rule in _webConfigRules)
                {
                    if (rule.AppliesToLocations())
                    {
                        try
                        {
                            rule.Evaluate(webConfigWrapper, result);
                        }
                        catch (ConfigurationErrorsException)
                        {
                            // This can happen when a child web.config is not allowed to define a section
                        }
                    }
                }
            }
        }
    }
}
