/*
 * Runs server configuration rules against the built server host configuration and the
 * application's single web.config file, yielding a finding for each rule that reports one.
 * FindVulnerabilities first builds the host configuration and locates web.config eagerly,
 * returning an empty sequence if either step fails. EvaluateRules then lazily filters out rules
 * listed under the disabled-rules setting and evaluates the rest one by one. A rule that throws or
 * returns null produces no finding and does not stop later rules.
 */
using DalteNo.Configurations;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Assess.FileAnalysis.ServerConfig;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules.ServerConfigRules;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalteNo.Logs;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
    public class ServerConfigAnalysisEngine : IServerConfigAnalysisEngine
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ServerConfigAnalysisEngine");

        private readonly IConfiguration _configuration;
        private readonly IApplicationHostConfigBuilder _serverConfigBuilder;
        private readonly IWebConfigFileProvider _webConfigFileProvider;
        private readonly List<IServerConfigRule> _rules;

        public ServerConfigAnalysisEngine(
            IConfiguration configuration,
            IApplicationHostConfigBuilder serverConfigBuilder,
            IWebConfigFileProvider webConfigFileProvider,
            IEnumerable<IServerConfigRule> rules)
        {
            _configuration = configuration;
            _serverConfigBuilder = serverConfigBuilder;
            _webConfigFileProvider = webConfigFileProvider;
            // Copying into a list means the injected sequence is enumerated once, here, and the
            // rule set is fixed for this instance's lifetime.
            _rules = rules.ToList();
        }

        public IEnumerable<FindingSensors> FindVulnerabilities(string appPhysicalPath, CancellationToken cancelToken)
        {
            if (!_serverConfigBuilder.TryBuild(out var serverConfig))
            {
                Logger.Warn($"Failed to construct server configuration abstraction. Server config analysis rules will be skipped.");
                return Enumerable.Empty<FindingSensors>();
            }
            var webconfigFiles = _webConfigFileProvider.GetWebConfigFiles(appPhysicalPath, new List<string>());
            // Exactly one web.config is required; if the provider finds none or, say, two, no
            // rules run at all.
            if (webconfigFiles == null || webconfigFiles?.Count != 1)
            {
                Logger.Warn($"Failed to create abstraction for application's web.config file within directory:{appPhysicalPath}. Server config analysis rules will be skipped.");
                return Enumerable.Empty<FindingSensors>();
            }
            // Because EvaluateRules is an iterator, no rule is evaluated and the disabled-rules
            // setting is not read until the caller enumerates the result, and again on every
            // enumeration.
            return EvaluateRules(serverConfig, webconfigFiles.Single());
        }

        private IEnumerable<FindingSensors> EvaluateRules(IApplicationHostConfig serverConfig, IWebConfigFile webConfig)
        {
            var rules = RemoveDisabledRules(_rules);
            foreach (var rule in rules)
            {
                if (!TryEvaluateRule(rule, serverConfig, webConfig, out var vulnerability) || vulnerability is null)
                {
                    continue;
                }

                yield return vulnerability;
            }
        }

        private List<IServerConfigRule> RemoveDisabledRules(List<IServerConfigRule> rules)
        {
            Logger.Debug(() => $"Has {rules.Count} total rules.");

            var disabledRuleIds = _configuration.GetStringArrayValue("assess.disabled_rules");
            // With no disabled ids configured, the full rule list itself is returned unfiltered.
            if (disabledRuleIds is null || disabledRuleIds?.Length == 0)
            {
                return rules;
            }

            // This list holds the configured disabled ids; a rule is kept only when its Id is not
            // among them, compared case-sensitively.
            var enabledRuleIds = new List<string>(disabledRuleIds);
            var enabledRules = new List<IServerConfigRule>(rules.Count);
            foreach (var rule in _rules)
            {
                if (!enabledRuleIds.Contains(rule.Id))
                {
                    enabledRules.Add(rule);
                }
            }

            Logger.Debug(() => $"Has {enabledRules.Count} enabled rules.");
            return enabledRules;
        }

        private static bool TryEvaluateRule(
            IServerConfigRule rule,
            IApplicationHostConfig serverConfig,
            IWebConfigFile webConfig,
            out FindingSensors vulnerability)
        {
            // Exceptions from a rule are logged and swallowed so one faulty rule cannot end
            // enumeration of the others; a rule that throws and a rule that returns null both
            // yield false.
            try
            {
                vulnerability = rule.Evaluate(serverConfig, webConfig);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Error evaluating server config rule:{rule.Id}.");
                vulnerability = null;
            }

            return vulnerability != null;
        }
    }
}
