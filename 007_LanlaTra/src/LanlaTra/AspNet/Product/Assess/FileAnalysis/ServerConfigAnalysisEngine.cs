/*
 * Runs server-configuration rules against two inputs: a server configuration abstraction from the
 * host config builder, and the application's web.config. It yields one finding for each rule that
 * reports a problem. If the server config cannot be built, or the directory does not yield exactly
 * one web.config, it logs a warning and returns no findings. Otherwise, when the results are
 * enumerated, it drops rules whose Id is listed under "assess.disabled_rules". It then evaluates
 * the remaining rules in order. A rule that throws or returns null adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalteNo.Api;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Rules.ServerConfigRules;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.ServerConfig;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis
{
    public class ServerConfigAnalysisEngine : IServerConfigAnalysisEngine
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ServerConfigAnalysisEngine));

        private readonly IConfiguration _configuration;
        private readonly IApplicationHostConfigBuilder _serverConfigBuilder;
        private readonly IWebConfigFileProvider _webConfigFileProvider;
        private readonly List<IServerConfigRule> _rules;

        public ServerConfigAnalysisEngine(IConfiguration configuration,
                                          IApplicationHostConfigBuilder serverConfigBuilder,
                                          IWebConfigFileProvider webConfigFileProvider,
                                          IEnumerable<IServerConfigRule> rules)
        {
            _configuration = configuration;
            _serverConfigBuilder = serverConfigBuilder;
            _webConfigFileProvider = webConfigFileProvider;
            // Materializes the injected sequence once, so later enumerations see a fixed rule set.
            _rules = rules.ToList();
        }

        public IEnumerable<FindingSensors> FindVulnerabilities(string appPhysicalPath,
                                                               CancellationToken cancelToken)
        {
            if (!_serverConfigBuilder.TryBuild(out var serverConfig))
            {
                Logger.Warn("Failed to construct server configuration abstraction. Server config analysis rules will be skipped.");
                return Enumerable.Empty<FindingSensors>();
            }

            var webConfigFiles = _webConfigFileProvider.GetWebConfigFiles(appPhysicalPath, new List<string>());
            // Null, zero or several files all skip analysis; for example, two returned files yield
            // an empty result rather than analyzing either.
            if (webConfigFiles is null || webConfigFiles.Count != 1)
            {
                Logger.Warn(
                    "Failed to create abstraction for application's web.config file within directory:" +
                    appPhysicalPath + ". Server config analysis rules will be skipped.");
                return Enumerable.Empty<FindingSensors>();
            }

            // EvaluateRules is an iterator, so disabled-rule filtering and rule evaluation only
            // run when the caller enumerates the result. They run again, rereading configuration,
            // on each enumeration.
            return EvaluateRules(serverConfig, webConfigFiles.Single());
        }

        private IEnumerable<FindingSensors> EvaluateRules(
            IApplicationHostConfig serverConfig,
            IWebConfigFile webConfig)
        {
            var rules = RemoveDisabledRules(_rules);
            foreach (var rule in rules)
            {
                // A rule that throws and a rule that returns null are both treated as having no
                // finding.
                if (!TryEvaluateRule(rule, serverConfig, webConfig, out var vulnerability) ||
                    vulnerability == null)
                {
                    continue;
                }
                yield return vulnerability;
            }
        }

        /// <summary>
        /// Filters by exact, case-sensitive Id match against the configured names. For example,
        /// disabled ["A"] with rules A, B and C keeps B and C in their original order.
        /// </summary>
        private List<IServerConfigRule> RemoveDisabledRules(List<IServerConfigRule> rules)
        {
            Logger.Debug(() => $"Has {rules.Count} total rules.");

            var disabledRules = _configuration.GetStringArrayValue(
                "assess.disabled_rules");
            if (disabledRules == null || disabledRules.Length == 0)
            {
                // With no disabled names, the same list instance is returned unfiltered.
                return rules;
            }

            var disabledRuleList = new List<string>(disabledRules);
            var enabledRules = new List<IServerConfigRule>();
            foreach (var rule in _rules)
            {
                if (disabledRuleList.Contains(rule.Id))
                {
                    continue;
                }
                enabledRules.Add(rule);
            }

            Logger.Debug(() => $"Has {enabledRules.Count} enabled rules.");

            return enabledRules;
        }

        /// <summary>
        /// Catching every exception here lets the remaining rules still run when one rule fails.
        /// </summary>
        private static bool TryEvaluateRule(
            IServerConfigRule rule,
            IApplicationHostConfig serverConfig,
            IWebConfigFile webConfig,
            out FindingSensors vulnerability)
        {
            try
            {
                vulnerability = rule.Evaluate(serverConfig, webConfig);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error evaluating server config rule:" + rule.Id + ".");
                vulnerability = null;
            }

            return vulnerability != null;
        }
    }
}
