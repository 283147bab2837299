/*
 * Adapts an agent policy to server-side settings. GetPolicyModifiedByConfiguration works on a
 * copy: it drops assessment rules when assess is off, and technology rules when assess and
 * inventory are both off. It also drops component rules whose inspection flag is off, and all
 * protect rules when protect is off. AddAssessSecurityControlsToPolicy instead changes the given
 * policy, appending one ControlRule per distinct sanitizer or validator API.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy.Tech;
using DalteNo.TeamServerMessages;
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy
{
    public static class TeamServerRulesHelper
    {
        /// <summary>
        /// Changes the policy based on feature flags set on the server
        /// </summary>
        /// <param name="config"></param>
        /// <param name="originalPolicy"></param>
        /// <param name="featureConfig"></param>
        /// <returns></returns>
        public static AgentPolicy GetPolicyModifiedByConfiguration(IConfiguration config, AgentPolicy originalPolicy, ServerFeatureConfig featureConfig)
        {
            if (originalPolicy == null || featureConfig == null)
            {
                Logging.LogError("Policy and Features were not set on the server before XML was requested");
                // On null input the original reference (possibly null) comes back unchanged, not a
                // copy.
                return originalPolicy;
            }
            // FindAll builds new lists, so the filtering below never removes items from lists the
            // original policy holds.
            AgentPolicy result = originalPolicy.Copy();

            Features features = featureConfig.Features;
            // Assess is controlled with a feature flag.
            var isAssessEnabled = config.GetBoolValue("assess.enable", features);
            if (!isAssessEnabled)
            {
                result.SigRules = result.SigRules.FindAll(p => p.RuleType != RuleType.Assessment);
            }
            //Get the sub settings related to inventory.
            var inventoryEnabled = config.GetBoolValue("inventory.enable", features);
            var monitorDb = config.GetBoolValue("inventory.inspect_database", features);
            var monitorLdap = config.GetBoolValue("inventory.inspect_ldap", features);
            var monitorWebCalls = config.GetBoolValue("inventory.inspect_web_calls", features);

            // Inventory's master flag only affects technology rules here. For example, with
            // inventory.enable false but assess on, a TechnologyRule survives. A ComponentLdapRule
            // is dropped whenever inspect_ldap is false, whatever the other flags are.
            result.SigRules = result.SigRules.FindAll(s =>
            {
                // If both inventory and Assess are disabled, the technology rules are dropped.
                if (!inventoryEnabled && !isAssessEnabled && s is TechnologyRule)
                {
                    return false;
                }
                return !((s is ComponentDatabaseRule && !monitorDb)
                      || (s is ComponentLdapRule && !monitorLdap)
                      || (s is ComponentWsRule && !monitorWebCalls));
            });
            // Protect is controlled with a feature flag.
            var isProtectionEnabled = config.GetBoolValue("protect.enable", features);
            if (!isProtectionEnabled)
            {
                // We have to create a new list because we don't want to remove the rules from AgentPolicy.FinalProtectRules
                result.ProtectRules = new List<Protect.ProtectRule>();
            }
            return result;
        }

        public static void AddAssessSecurityControlsToPolicy(AssessFeatures assessFeatures, AgentPolicy policy)
        {
            if (policy == null)
            {
                return;
            }
            if (assessFeatures == null)
            {
                return;
            }
            // Sanitizer rules are appended before validator rules.
            AddSanitizers(assessFeatures.Sanitizers, policy);
            AddValidators(assessFeatures.Validators, policy);
        }

        private static void AddSanitizers(List<Sanitizer> sanitizers, AgentPolicy policy)
        {
            if (sanitizers == null)
            {
                return;
            }

            // Deduplication covers only this list, and the first occurrence wins. For example, Api
            // values A, B, A add at most two rules, and a null rule from the builder is skipped.
            HashSet<string> set = new HashSet<string>();
            for (int i = 0; i < sanitizers.Count; i++)
            {
                Sanitizer sanitizer = sanitizers[i];
                // Add(sanitizer.Api) returns true only the first time an api is seen
                if (set.Add(sanitizer.Api))
                {
                    ControlRule rule = ControlRuleBuilder.CreateForSanitizerFromTeamServer(sanitizer);
                    if (rule != null)
                    {
                        policy.SigRules.Add(rule);
                    }
                }
            }
        }

        private static void AddValidators(List<Validator> validators, AgentPolicy policy)
        {
            if (validators == null)
            {
                return;
            }

            HashSet<string> set = new HashSet<string>();
            for (int i = 0; i < validators.Count; i++)
            {
                Validator validator = validators[i];
                // As with sanitizers, only the first validator for each Api value is passed to the
                // builder.
                if (set.Add(validator.Api))
                {
                    ControlRule rule = ControlRuleBuilder.CreateForValidatorFromTeamServer(validator);
                    if (rule != null)
                    {
                        policy.SigRules.Add(rule);
                    }
                }
            }
        }

    }

}
