/*
 * Runs a set of config-file rules against the web.config files found for an application and
 * streams back their findings. FindVulnerabilities first drops rules whose ids are listed under
 * "assess.disabled_rules". It then gets the files from the file provider and walks them lazily,
 * evaluating every rule on each file. Rules flagged AppliesToLocations are then also evaluated on
 * each of that file's location entries. A rule that throws is logged and skipped, so the remaining
 * rules still run. The rule list is shared state that the filtering step replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.ConfigFile;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Rules.ConfigRules;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis
{
    public class WebConfigAnalysisEngine : IWebConfigAnalysisEngine
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(WebConfigAnalysisEngine));
        private readonly IConfiguration _config;
        private readonly IWebConfigFileProvider _webConfigFileProvider;
        /// <summary>
        /// Not readonly because RemoveDisabledRules swaps in the filtered list, so filtering from
        /// one call carries over to the next.
        /// </summary>
        private List<IConfigFileRule> _configFileRules;

        public WebConfigAnalysisEngine(IConfiguration config, IWebConfigFileProvider webConfigFileProvider, IEnumerable<IConfigFileRule> configFileRules)
        {
            _config = config;
            _webConfigFileProvider = webConfigFileProvider;
            _configFileRules = configFileRules.ToList();
        }

        /// <summary>
        /// Rule filtering and file discovery happen immediately, but the returned sequence is lazy:
        /// no rule is evaluated until the caller enumerates it.
        /// </summary>
        public IEnumerable<FindingSensors> FindVulnerabilities(string appPhysicalPath, IReadOnlyList<string> appDirectories, CancellationToken cancelToken)
        {
            RemoveDisabledRules();
            var webConfigFiles = _webConfigFileProvider.GetWebConfigFiles(appPhysicalPath, appDirectories);
            Logger.Debug(() => $"Evaluating {webConfigFiles.Count} web.config files.");

            return AnalyzeWebConfigFiles(webConfigFiles, cancelToken);
        }

        private void RemoveDisabledRules()
        {
            Logger.Trace(() => $"Has {_configFileRules.Count} rules.");
            var disabledRules = _config.GetStringArrayValue("assess.disabled_rules");
            // A missing or empty setting leaves the current rule list untouched.
            if (disabledRules == null || disabledRules.Length == 0)
            {
                return;
            }

            var disabledRulesList = new List<string>(disabledRules);

            var enabledConfigRules = new List<IConfigFileRule>();

            foreach (var rule in _configFileRules)
            {
                // Ids are compared with List.Contains, an exact case-sensitive string match; for
                // example, disabling "a" removes rule "a" but keeps rule "A".
                var isRuleEnabled = !disabledRulesList.Contains(rule.Id);
                Logger.Trace(() => $"Rule '{rule.Id}' enabled:{isRuleEnabled}");
                if (isRuleEnabled)
                {
                    enabledConfigRules.Add(rule);
                }
            }

            Logger.Debug(() => $"Has {enabledConfigRules.Count} enabled rules.");
            _configFileRules = enabledConfigRules;
        }

        private IEnumerable<FindingSensors> AnalyzeWebConfigFiles(IReadOnlyList<IWebConfigFile> webConfigFiles, CancellationToken cancelToken)
        {
            foreach (var file in webConfigFiles)
            {
                // Cancellation is checked once per file, so a request arriving mid-file still lets
                // that file and its locations finish.
                if (cancelToken.IsCancellationRequested)
                {
                    break;
                }

                foreach (var rule in _configFileRules)
                {
                    // A thrown exception and a null result both make the Try method return false,
                    // so the null check below never fails after a true return.
                    if (!TryAnalyzeWebConfigFile(rule, file, out var findings)) continue;
                    if (findings != null)
                    {
                        foreach (var finding in findings)
                        {
                            yield return finding;
                        }
                    }
                }

                // Location entries are evaluated only after all file-level rules for the file, so
                // findings come out grouped per file.
                foreach (var location in file.Locations)
                {
                    foreach (var finding in AnalyzeWebConfigLocations(location))
                    {
                        yield return finding;
                    }
                }
            }
        }

        private IEnumerable<FindingSensors> AnalyzeWebConfigLocations(IWebConfigFile location)
        {
            foreach (var rule in _configFileRules)
            {
                // Every rule runs at file level, but only rules that opt in are run against
                // location entries.
                if (!rule.AppliesToLocations)
                {
                    continue;
                }

                if (!TryAnalyzeWebConfigLocation(rule, location, out var findings)) continue;
                if (findings == null)
                {
                    continue;
                }

                foreach (var finding in findings)
                {
                    yield return finding;
                }
            }
        }

        private static bool TryAnalyzeWebConfigFile(IConfigFileRule rule, IWebConfigFile file, out IReadOnlyCollection<FindingSensors> findings)
        {
            try
            {
                findings = rule.Evaluate(file);
            }
            catch (Exception e)
            {
                findings = null;
                Logger.Warn(e, "Error evaluating rule:" + rule.Id);
                Logger.Warn("File path: " + file.FilePath + ".");
            }

            // An empty collection still counts as success here; only a null result or an exception
            // gives false.
            return findings != null;
        }

        private static bool TryAnalyzeWebConfigLocation(IConfigFileRule rule, IWebConfigFile location, out IReadOnlyCollection<FindingSensors> findings)
        {
            try
            {
                findings = rule.Evaluate(location);
            }
            catch (Exception e)
            {
                findings = null;
                Logger.Warn(e, "Error evaluating rule:" + rule.Id + " against location:" + location.LocationPath);
                Logger.Warn("File path: " + location.FilePath + ".");
            }

            return findings != null;
        }
    }
}
