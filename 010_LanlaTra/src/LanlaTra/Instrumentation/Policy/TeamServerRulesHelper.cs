using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Instrumentation.Policy.Protect;

namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// Tailors a copy of the agent policy to local configuration and merges management-server
    /// sanitizers and validators into a policy as control rules.
    /// </summary>
    public class TeamServerRulesHelper : ITeamServerRulesHelper
    {
        /// <summary>
        /// Logger specific to this class
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(TeamServerRulesHelper));

        /// <summary>
        /// Configuration that is updated to include any new rules sent by TS on each assessment policy update.
        /// </summary>
        private readonly DalteNo.Configurations.IConfiguration _config;

        /// <summary>
        /// Used to generate a ControlRule appropriate to the TS sanitizer and validator entries.
        /// Singleton is constructor injected.
        /// </summary>
        private readonly IControlRuleBuilder _controlRuleBuilder;

        public TeamServerRulesHelper(DalteNo.Configurations.IConfiguration config, IControlRuleBuilder controlRuleBuilder)
        {
            _config = config;
            _controlRuleBuilder = controlRuleBuilder;
        }

        /// <summary>
        /// Called on TS update prior to sending XML. Adds any sanitizers and validators from TS to the current assessment policy.
        /// </summary>
        /// <param name="policy">The generated policy off which TS sanitizers and validators will be appended</param>
        /// <param name="assessFeatures">TS sanitizers to conditionally include in policy</param>
        public void AddAssessSecurityControls(AgentPolicy policy, AssessFeatures assessFeatures)
        {
            // Nothing is added when either argument is null. Sanitizers are appended before
            // validators, so sanitizer rules come first in SigRules.
            if (policy == null || assessFeatures == null)
            {
                return;
            }
            AddSanitizers(assessFeatures.Sanitizers, policy);
            AddValidators(assessFeatures.Validators, policy);
        }

        /// <summary>
        /// Copy the base policy and selectively removes rules to match configured settings.
        /// </summary>
        /// <param name="originalPolicy">The policy off which to base the return</param>
        /// <returns>The configured copy of the policy, or null if no policy was given</returns>
        public AgentPolicy ApplyConfigurationToPolicy(AgentPolicy originalPolicy)
        {
            if (originalPolicy == null)
            {
                Logger.Error("Policy and Features were not set on the server before XML was requested");
                return null;
            }

            // The filters below work on a copy, so the original stays the unfiltered base for each
            // later call with different settings.
            AgentPolicy policyAfterConfiguration = originalPolicy.Copy();

            // if assessment is disabled then the assessment rules are removed from the policy.
            if (_config.GetBoolValue("assess.enable") == false)
            {
                policyAfterConfiguration.SigRules = policyAfterConfiguration.SigRules.FindAll(r => r.RuleType != RuleType.Assessment);
            }

            bool monitorDb = _config.GetBoolValue("inventory.inspect_database");
            bool monitorLdap = _config.GetBoolValue("inventory.inspect_ldap");
            bool monitorWebCalls = _config.GetBoolValue("inventory.inspect_web_calls");

            // The inventory filters run whether or not assessment is enabled. Each inventory rule
            // type is kept unless its own setting is false.
            policyAfterConfiguration.SigRules = policyAfterConfiguration.SigRules.FindAll(s => 
            {
                if (monitorDb == false && s is ComponentDatabaseRule) { return false; }
                if (monitorLdap == false && s is ComponentLdapRule) { return false; }
                if (monitorWebCalls == false && s is ComponentWsRule) { return false; }
                return true;
            });

            if (_config.GetBoolValue("protect.enable") == false)
            {
                // The list is replaced with an empty one rather than null, because FindAll is
                // called on it below.
                policyAfterConfiguration.ProtectRules = new List<ProtectRule>();
            }
            // One cache serves both passes. Each distinct OnlyIf key is read from configuration
            // once, and SigRules and ProtectRules see the same answer for it.
            var dictionary = new Dictionary<string, bool>();
            policyAfterConfiguration.SigRules = policyAfterConfiguration.SigRules.FindAll(r => CheckRuleDetail(r, dictionary));
            policyAfterConfiguration.ProtectRules = policyAfterConfiguration.ProtectRules.FindAll(r => CheckRuleDetail(r, dictionary));

            return policyAfterConfiguration;
        }

        /// <summary>
        /// Adds new sanitizers from TS to policy with the following rules:
        /// TS sanitizer APIs are appended to policy.
        /// For duplicate API, rules are consolidated if unique, ignored if exact duplicate.
        /// </summary>
        /// <param name="sanitizers">Sanitizer entries from TeamServer</param>
        /// <param name="policy">The policy to append to</param>
        private void AddSanitizers(IReadOnlyList<Sanitizer> sanitizers, AgentPolicy policy)
        {
            if (sanitizers == null || sanitizers.Count == 0)
            {
                return;
            }

            IReadOnlyList<ControlRuleEntry> consolidatedSanitizers = AggregateSanitizers(sanitizers);
            foreach (ControlRuleEntry sanitizerEntry in consolidatedSanitizers)
            {
                ControlRule rule = _controlRuleBuilder.CreateControlRuleFromEntry(sanitizerEntry);
                // The builder may decline an entry. That entry is skipped and the remaining ones
                // are still added.
                if (rule == null)
                {
                    continue;
                }

                policy.SigRules.Add(rule);
                Logger.Debug(() => $"Added sanitizer with API: '{sanitizerEntry.ControlApi}' tags: '{string.Join(",", sanitizerEntry.Rules)}' to policy.");
            }
        }

        /// <summary>
        /// Adds new validators from TS to policy with the following rules:
        /// TS validator APIs are appended to policy.
        /// For duplicate API, rules are consolidated if unique, ignored if exact duplicate.
        /// </summary>
        /// <param name="validators">Validator entries from TeamServer</param>
        /// <param name="policy">The policy to append to</param>
        private void AddValidators(IReadOnlyList<Validator> validators, AgentPolicy policy)
        {
            if (validators == null || validators.Count == 0)
            {
                return;
            }

            IReadOnlyList<ControlRuleEntry> consolidatedValidators = AggregateValidators(validators);
            foreach (ControlRuleEntry validatorEntry in consolidatedValidators)
            {
                ControlRule rule = _controlRuleBuilder.CreateControlRuleFromEntry(validatorEntry);
                // The builder may decline an entry. That entry is skipped and the remaining ones
                // are still added.
                if (rule == null)                {
                    continue;
                }

                policy.SigRules.Add(rule);
                Logger.Debug(() => $"Added validator with API: '{validatorEntry.ControlApi}' tags: '{string.Join(",", validatorEntry.Rules)}' to policy.");
            }
        }

        /// <summary>
        /// Returns true to keep the rule. A rule with no OnlyIf key is always kept. Otherwise it is
        /// kept only if the key resolves to true, taken from the cache or else from configuration.
        /// </summary>
        private bool CheckRuleDetail(Rule rule, Dictionary<string, bool> dictionary)
        {
            bool result = true;
            var details = rule.GetCommonRuleDetails();
            string onlyIf = details.OnlyIf;
            // On a cache hit, TryGetValue writes the cached value into result. On a miss, result
            // is reset to false, so it must be overwritten from configuration below. When OnlyIf
            // is null, result keeps its initial true.
            if (onlyIf != null && !dictionary.TryGetValue(onlyIf, out result)) {
                bool value = _config.GetBoolValue(onlyIf);
                // Add cannot throw here: this branch runs only when the key is not yet in the
                // dictionary.
                dictionary.Add(onlyIf, value);
                result = value;
            }
            if (!result)
            {
                Logger.Debug(() => $"Disabled {rule.GetType().Name} with signature '{rule.MethodSignature}' as only if was specified and the key '{details.OnlyIf}' resolved to false.");
            }
            return result;
        }

        /// <summary>
        /// Consolidates a list of TS validators into a list of (unique API = rule list) based on the rules delineated
        /// in the header comment.
        /// </summary>
        /// <param name="tsValidators">Validator entries from TeamServer</param>
        /// <returns>A consolidated list of ControlRuleEntry appropriate to append to policy.</returns>
        public static IReadOnlyList<ControlRuleEntry> AggregateValidators(IReadOnlyList<Validator> tsValidators)
        {
            var consolidatedValidators = new Dictionary<string, ControlRuleEntry>();
            foreach (Validator tsValidator in tsValidators)
            {
                // Entries without an API cannot be keyed and are dropped. Only null is checked
                // here.
                if (tsValidator.Api == null)
                {
                    continue;
                }

                Logger.Debug(() => $"AggregateValidators - Attempting aggregation on validator with API `{tsValidator.Api}` rule: '{string.Join(",", tsValidator.Rules ?? new List<string>())}'.");

                // If consolidated list doesn't have the API we just add a new rule entry for it.
                if (!consolidatedValidators.TryGetValue(tsValidator.Api, out ControlRuleEntry controlRuleEntry))
                {
                    // A null rule list is stored as an empty list, which makes the new entry apply
                    // to all rules.
                    var newValidatorEntry = new ControlRuleEntry(ControlType.Validator, tsValidator.Api, tsValidator.Rules ?? Array.Empty<string>().ToList());
                    consolidatedValidators.Add(newValidatorEntry.ControlApi, newValidatorEntry);
                    Logger.Debug(() => $"AggregateValidators - Created ControlRuleEntry of sanitizer with API: '{newValidatorEntry.ControlApi}' rule: '{string.Join(",", newValidatorEntry.Rules)}'.");
                    continue;
                }

                // If existing policy has an empty rule list there is nothing to join, cannot get more restrictive so skip.
                // Empty rule list is equivalent to "all rules".
                if (controlRuleEntry.Rules.Count == 0)
                {
                    Logger.Warn(() => $"AggregateValidators - Skipping duplicate rule for TS validator with API: '{tsValidator.Api}' because control already set to 'All Rules'.");
                    continue;
                }

                // Duplicate API with empty rule list signals to TS to make control applicable to all rules.
                // Existing rules are cleared.
                if (tsValidator.Rules == null || tsValidator.Rules.Count == 0)
                {
                    // Clearing in place turns the stored entry into "all rules". The dictionary
                    // holds that same object, so no re-insert is needed.
                    controlRuleEntry.Rules.Clear();
                    Logger.Warn(() => $"AggregateValidators - Adjusting existing rule for TS validator with API: '{tsValidator.Api}' to 'All Rules'.");
                    continue;
                }

                // Join any distinct rules to the existing list. 
                foreach (string rule in tsValidator.Rules)
                {
                    // Contains uses ordinal string equality, so rules differing only in case are
                    // both kept.
                    if (!controlRuleEntry.Rules.Contains(rule))
                    {
                        controlRuleEntry.Rules.Add(rule);
                        Logger.Debug(() => $"AggregateValidators - Added rule to existing TS validator with API: '{tsValidator.Api}' rule: '{rule}'.");
                    }
                    else
                    {
                        Logger.Warn(() => $"AggregateValidators - Skipping duplicate rule for TS validator with API: '{tsValidator.Api}' rule: '{rule}'.");
                    }
                }
            }
            return consolidatedValidators.Values.ToList();
        }

        /// <summary>
        /// Consolidates a list of TS sanitizers into a list of (unique API = rule list) based on the rules delineated
        /// in the header comment.
        /// </summary>
        /// <param name="tsSanitizers">Sanitizer entries from TeamServer</param>
        /// <returns>A consolidated list of ControlRuleEntry appropriate to append to policy.</returns>
        public static IReadOnlyList<ControlRuleEntry> AggregateSanitizers(IReadOnlyList<Sanitizer> tsSanitizers)
        {
            var consolidatedSanitizers = new Dictionary<string, ControlRuleEntry>();
            foreach (Sanitizer tsSanitizer in tsSanitizers)
            {
                // Entries without an API cannot be keyed and are dropped. Only null is checked
                // here.
                if (tsSanitizer.Api == null)
                {
                    Logger.Warn(() => $"AggregateSanitizers - Skipping duplicate rule for TS sanitizer with empty API.");
                    continue;
                }

                Logger.Debug(() => $"AggregateSanitizers - Attempting aggregation on sanitizer with API `{tsSanitizer.Api}` rule: '{string.Join(",", tsSanitizer.Rules ?? new List<string>())}'.");

                // If consolidated list doesn't have the API we just add a new rule entry for it.
                if (!consolidatedSanitizers.TryGetValue(tsSanitizer.Api, out ControlRuleEntry controlRuleEntry))
                {
                    // A null rule list is stored as an empty list, which makes the new entry apply
                    // to all rules.
                    var newSanitizerEntry = new ControlRuleEntry(ControlType.Sanitizer, tsSanitizer.Api, tsSanitizer.Rules ?? Array.Empty<string>().ToList());
                    consolidatedSanitizers.Add(tsSanitizer.Api, newSanitizerEntry);
                    Logger.Debug(() => $"AggregateSanitizers - Created ControlRuleEntry with API: '{tsSanitizer.Api}' rule: '{string.Join(",", tsSanitizer.Rules ?? new List<string>())}'.");
                    continue;
                }

                // If existing policy has an empty rule list there is nothing to join, cannot get more restrictive so skip.
                // Empty rule list is equivalent to "all rules".
                if (controlRuleEntry.Rules.Count == 0)
                {
                    Logger.Warn(() => $"AggregateSanitizers - Skipping duplicate rule for TS sanitizer with API: '{tsSanitizer.Api}' because control already set to 'All Rules'.");
                    continue;
                }

                // Duplicate API with empty rule list signals to TS to make control applicable to all rules.
                // Existing rules are cleared.
                if (tsSanitizer.Rules == null || tsSanitizer.Rules.Count == 0)
                {
                    // Clearing in place turns the stored entry into "all rules". The dictionary
                    // holds that same object, so no re-insert is needed.
                    controlRuleEntry.Rules.Clear();
                    Logger.Warn(() => $"AggregateSanitizers - Adjusting existing rule for TS sanitizer with API: '{tsSanitizer.Api}' to 'All Rules'.");
                    continue;
                }

                // Join any distinct rules to the existing list.
                foreach (string rule in tsSanitizer.Rules)
                {
                    // Contains uses ordinal string equality, so rules differing only in case are
                    // both kept.
                    if (!controlRuleEntry.Rules.Contains(rule))
                    {
                        controlRuleEntry.Rules.Add(rule);
                        Logger.Debug(() => $"AggregateSanitizers - Added rule to existing TS sanitizer with API: '{tsSanitizer.Api}' rule: '{rule}'.");
                    }
                    else
                    {
                        Logger.Warn(() => $"AggregateSanitizers - Skipping duplicate rule for TS sanitizer with API: '{tsSanitizer.Api}' rule: '{rule}'.");
                    }
                }
            }
            return consolidatedSanitizers.Values.ToList();
        }
    }
}
