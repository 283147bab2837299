using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.AspNet.Assess.FileAnalysis.Aspx;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules.AspxRules;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.AspNet.Assess.FileAnalysis {

    /// <summary>
    /// Evaluates individual aspx files using enabled aspx file rules.
    /// </summary>
    public class AspxAnalysisEngine : IAspxAnalysisEngine {

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AspxAnalysisEngine));

        private readonly IConfiguration _config;
        private readonly IAspxFileProvider _aspxFileProvider;
        private List<IAspxFileRule> _aspxFileRules;

        public AspxAnalysisEngine(IConfiguration config, IAspxFileProvider aspxFileProvider, IEnumerable<IAspxFileRule> aspxFileRules) {
            _config = config;

            _aspxFileProvider = aspxFileProvider;
            _aspxFileRules = aspxFileRules.ToList();
        }

        /// <summary>
        /// Evaluates all aspx files using enabled aspx file rules provided by <see cref="IAspxFileProvider"/>.
        /// </summary>
        /// <param name="appPhysicalPath">Root of the application, operates as the maximum level to traverse.</param>
        /// <param name="appDirectories">Directories to search for aspx file extensions in.</param>
        /// <param name="cancelToken">Cancel signal for thread.</param>
        public IEnumerable<FindingSensors> FindVulnerabilities(string appPhysicalPath, IReadOnlyList<string> appDirectories, CancellationToken cancelToken) {
            // Rules are filtered again on every call, but each pass only narrows the rules left
            // over from earlier calls. A rule disabled once stays removed even if configuration
            // later re-enables it.
            RemoveDisabledRules();

            var aspxFiles = _aspxFileProvider.GetAspxFiles(appPhysicalPath, appDirectories);
            Logger.Debug(() => $"Evaluating {aspxFiles.Count} aspx files.");

            // Results are produced lazily, so no rule runs until the caller enumerates.
            // Cancellation is checked against the token at enumeration time, not at this call.
            return AnalyzeAspxFiles(aspxFiles, cancelToken);
        }

        /// <summary>
        /// Removed rules marked as disabled in configuration from <see cref="_aspxFileRules"/>.
        /// </summary>
        private void RemoveDisabledRules() {
            Logger.Trace(() => $"Has {_aspxFileRules.Count} rules.");

            var disabledRuleIds = _config.GetStringArrayValue("assess.disabled_rules");

            // If null, settings aren't available, so don't filter anything
            if (disabledRuleIds == null || disabledRuleIds.Length == 0) {
                return;
            }

            // This is a List, so each Contains is a linear scan. The cost grows with disabled IDs
            // times rules.
            var disabledRuleIdsSet = new List<string>(disabledRuleIds);
            var enabledAspxRules = new List<IAspxFileRule>();

            foreach (var rule in _aspxFileRules) {
                var isRuleEnabled = !disabledRuleIdsSet.Contains(rule.Id);
                Logger.Trace(() => $"Rule '{rule.Id}' enabled:{isRuleEnabled}");
                if (isRuleEnabled) {
                    enabledAspxRules.Add(rule);
                }
            }
            Logger.Debug(() => $"Has {enabledAspxRules.Count} enabled rules.");
            // The list is replaced rather than edited in place. An enumeration already running
            // over the old list keeps its own snapshot.
            _aspxFileRules = enabledAspxRules;
        }

        /// <summary>
        /// Evaluates aspx files with enabled rules 
        /// </summary>
        private IEnumerable<FindingSensors> AnalyzeAspxFiles(IEnumerable<IAspxFile> aspxFiles, CancellationToken cancelToken) {
            foreach (var aspxFile in aspxFiles) {
                // Cancellation is checked only between files. Every enabled rule still runs on the
                // current file before the next check.
                if (cancelToken.IsCancellationRequested) {
                    yield break;
                }
                foreach (var aspxRule in _aspxFileRules) {
                    if (!TryAnalyzeAspxRule(aspxRule, aspxFile, out var vulnerability)) {
                        continue;
                    }
                    // TryAnalyzeAspxRule already returns false for a null result, so this check
                    // guards nothing on its own.
                    if (vulnerability == null) {
                        continue;
                    }
                    yield return vulnerability;
                }
            }
        }

        /// <summary>
        /// An exception from one rule is logged and treated as no finding. The remaining rules and
        /// files still run.
        /// </summary>
        private static bool TryAnalyzeAspxRule(IAspxFileRule rule, IAspxFile aspxFile, out FindingSensors vulnerability) {
            try {
                vulnerability = rule.Evaluate(aspxFile);
            }
            catch (Exception ex) {
                Logger.Warn(ex, $"Error evaluating rule: {rule.Id} against a file.");
                Logger.Warn($"File: {aspxFile.FilePath}.");
                vulnerability = null;
            }
            return vulnerability != null;
        }
    }
}
