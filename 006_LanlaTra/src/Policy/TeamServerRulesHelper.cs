/*
 * Adjusts agent policies using configuration settings and assess features sent by the server.
 * AddAssessSecurityControls appends sanitizer and validator rules, built by the injected
 * IControlRuleBuilder, to the policy it is given, skipping repeated APIs.
 * ApplyConfigurationToPolicy works on policy.Copy() instead, dropping signature rules and protect
 * rules whose features are switched off. Null inputs make both methods return early, and
 * ApplyConfigurationToPolicy then returns null.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ServerStartup;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Policy.Tech;
using NLog;

namespace LanlaTra.Policy
{
    public class TeamServerRulesHelper : ITeamServerRulesHelper
    {
        private readonly IConfiguration _config;
        private readonly IControlRuleBuilder _controlRuleBuilder;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TeamServerRulesHelper));

        public TeamServerRulesHelper(IConfiguration config, IControlRuleBuilder controlRuleBuilder)
        {
            _config = config;
            _controlRuleBuilder = controlRuleBuilder;
        }

        /// <summary>
        /// If there is Assess data in this object, add it to the policy
        /// </summary>
        public void AddAssessSecurityControls(AgentPolicy policy, AssessFeatures assessFeatures)
        {
            // A null policy or null features is a silent no-op; nothing is logged.
            if (policy == null)
            {
                return;
            }

            if (assessFeatures == null)
            {
                return;
            }

            // Sanitizers go in before validators. Rules are appended to policy.SigRules in place,
            // so the caller's own policy object changes.
            this.AddSanitizers(assessFeatures.Sanitizers, policy);

            this.AddValidators(assessFeatures.Validators, policy);
        }

        /// <summary>
        /// Alter the policy object based on the xml that will be sent to the server.
        /// </summary>
        public AgentPolicy ApplyConfigurationToPolicy(AgentPolicy originalPolicy)
        {
            if (originalPolicy == null)
            {
                Logging.GlobalLogger.Error("Policy and Features were not set on the server before XML was requested");
                return null;
            }

            var policy = originalPolicy.Copy();
            var isAssessEnabled = _config.GetBoolValue("assess.enable");

            if (!isAssessEnabled)
            {
                // With assess off, every Assessment-type rule is dropped first, which includes
                // SkipAnalysisRule and SkipViaScopeRule instances.
                policy.SigRules = policy.SigRules.FindAll(r => r.RuleType != RuleType.Assessment);
            }

            var inventoryEnabled = _config.GetBoolValue("inventory.enable");
            var monitorDb = _config.GetBoolValue("inventory.inspect_database");
            var monitorLdap = _config.GetBoolValue("inventory.inspect_ldap");
            var monitorWebCalls = _config.GetBoolValue("inventory.inspect_web_calls");

            // A rule is kept unless one of the checks below matches it. For example, with
            // inventory and assess on but inspect_database off, a ComponentDatabaseRule is dropped
            // while a TechnologyRule stays.
            policy.SigRules = policy.SigRules.FindAll(s =>
            {
                if (!inventoryEnabled && !isAssessEnabled && s is TechnologyRule)
                {
                    // this would mean that rule is EntryPoint or Component,
                    // neither of which are sent in the XML if both are false
                    return false;
                }

                // Each of the three component checks depends only on its own inspect setting, not
                // on inventory.enable.
                if (!monitorDb && s is ComponentDatabaseRule)
                {
                    return false;
                }

                if (!monitorLdap && s is ComponentLdapRule)
                {
                    return false;
                }

                if (!monitorWebCalls && s is ComponentWsRule)
                {
                    return false;
                }

                return true;
            });

            if (!_config.GetBoolValue("protect.enable"))
            {
                // The protect rules are replaced with a new empty list rather than cleared, so
                // this branch never leaves ProtectRules null.
                policy.ProtectRules = new List<Protect.ProtectRule>();
            }

            return policy;
        }

        /// <summary>
        /// Adds one control rule per distinct Api string. The builder may return null; then nothing
        /// is added, but the Api has already been marked as seen.
        /// </summary>
        private void AddSanitizers(List<Sanitizer> sanitizers, AgentPolicy policy)
        {
            if (sanitizers == null)
            {
                return;
            }
            // Prevent modeling duplicate sanitizers.
            var addedSanitizers = new HashSet<string>();
            // With sanitizers whose Api values are A, B and A, the third one is skipped and
            // logged, so at most two rules are added.
            for (var i = 0; i < sanitizers.Count; i++)
            {
                var sanitizer = sanitizers[i];
                if (addedSanitizers.Add(sanitizer.Api))
                {
                    var controlRule = _controlRuleBuilder.CreateSanitizerFromTeamServer(sanitizer);
                    if (controlRule != null)
                    {
                        policy.SigRules.Add(controlRule);
                        // The message is built inside a lambda, so the string is formatted only
                        // when debug logging is enabled.
                        Logger.Debug(() => $"Added sanitizer with API `{sanitizer.Api}` to policy.");
                    }
                }
                else
                {
                    Logger.Debug(() => $"Duplicate sanitizer skipped because sanitizer with API `{sanitizer.Api}` was already added to policy.");
                }
            }
        }

        /// <summary>
        /// Mirrors AddSanitizers with a separate seen-set, so a validator and a sanitizer with the
        /// same Api are both added.
        /// </summary>
        private void AddValidators(List<Validator> validators, AgentPolicy policy)
        {
            if (validators == null)
            {
                return;
            }
            // Prevent modeling duplicate validators.
            var addedValidators = new HashSet<string>();
            for (int i = 0; i < validators.Count; i++)
            {
                var validator = validators[i];
                if (addedValidators.Add(validator.Api))
                {
                    var controlRule = _controlRuleBuilder.CreateValidatorFromTeamServer(validator);
                    if (controlRule != null)
                    {
                        policy.SigRules.Add(controlRule);
                        Logger.Debug(() => $"Added validator with API `{validator.Api}` to policy.");
                    }
                }
                else
                {
                    Logger.Debug(() => $"Duplicate validator skipped because validator with API `{validator.Api}` was already added to policy.");
                }
            }
        }
    }
}
