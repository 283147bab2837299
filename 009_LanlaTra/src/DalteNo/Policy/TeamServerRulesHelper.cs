/*
 * Adjusts an agent policy to the server's per-app settings and adds server-defined assess controls
 * to it. GetPolicyModifiedByConfiguration filters a copy of the policy by feature flags read
 * through the configuration. AddAssessSecurityControlsToPolicy instead appends sanitizer rules,
 * then validator rules, directly to the policy it is given. Both skip their work when the policy
 * or the server data is null.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Tech;
using DalteNo.TeamServerMessages;

namespace DalteNo.Policy
{
    public static class TeamServerRulesHelper
    {
        /* 
         * In the setting where the policy is being loaded on a Server, this method causes the Agent to respect the Server settings on a per-app basis 
         * The Server will respond to a Settings request with feature flags. These flags will be honored by the agent here and the appropriate
         * Inventory/Assess controls will be removed from the Agents default policy.
         */
        [SuppressMessage("Minor Code Smell", "S2589:Boolean expressions should not be gratuitous", Justification = "Sonar doesn't seem to understand the use of null here to trigger the error url")]
        public static AgentPolicy GetPolicyModifiedByConfiguration(IConfiguration config, AgentPolicy originalPolicy, ServerFeatureConfig featureConfig)
        {
            // With either input null the original policy comes back untouched, and it may itself
            // be null.
            if (originalPolicy == null || featureConfig == null)
            {
                Logging.LogError("Policy and Features were not set on the server before XML was requested");
                return originalPolicy;
            }
            
            // Every later change assigns to properties of the copy, never of originalPolicy.
            var newPolicy = originalPolicy.Copy();
            
            var features = featureConfig.Features;
            var enableAssessSecurityForApp = config.GetBoolValue("assess.enable", features);
            if (!enableAssessSecurityForApp)
            {
                // Turning assess off drops every rule whose RuleType is Assessment before the
                // inventory filter below runs.
                newPolicy.SigRules = newPolicy.SigRules.FindAll(r => r.RuleType != RuleType.Assessment);
            }

            var enableInventoryForApp = config.GetBoolValue("inventory.enable", features);
            var enableDatabaseInventory = config.GetBoolValue("inventory.inspect_database", features);
            var enableLdap = config.GetBoolValue("inventory.inspect_ldap", features);
            var enableWebCalls = config.GetBoolValue("inventory.inspect_web_calls", features);

            // filter rules
            newPolicy.SigRules = newPolicy.SigRules.FindAll(delegate (Rule rule)
            {
                // Technology rules survive if either inventory or assess is on; for example, with
                // assess.enable false and inventory.enable true, assessment rules are gone but
                // technology rules stay.
                if (rule is TechnologyRule)
                {
                    if (!enableInventoryForApp && !enableAssessSecurityForApp)
                    {
                        return false;
                    }
                }

                // The database, LDAP and web-call checks depend only on their own flag, not on
                // inventory.enable, so a database rule stays when inventory.enable is false but
                // inventory.inspect_database is true.
                if (!enableDatabaseInventory)
                {
                    if (rule is ComponentDatabaseRule)
                    {
                        return false;
                    }
                }

                if (!enableLdap)
                {
                    if (rule is ComponentLdapRule)
                    {
                        return false;
                    }
                }

                if (!enableWebCalls)
                {
                    if (rule is ComponentWsRule)
                    {
                        return false;
                    }
                }

                return true;
            });

            var enableProtectForApp = config.GetBoolValue("protect.enable", features);
            if (!enableProtectForApp)
            {
                // Protect off leaves an empty list rather than null, so callers can still
                // enumerate ProtectRules.
                newPolicy.ProtectRules = new List<Protect.ProtectRule>();
            }

            return newPolicy;
        }

        public static void AddAssessSecurityControlsToPolicy(AssessFeatures assessFeatures, AgentPolicy policy)
        {
            if (policy == null || assessFeatures == null)
            {
                return;
            }
            // Sanitizers are added before validators, and both append to policy.SigRules in place.
            AddSanitizerRules(assessFeatures.Sanitizers, policy);
            AddValidatorRules(assessFeatures.Validators, policy);
        }

        private static void AddSanitizerRules(List<Sanitizer> sanitizers, AgentPolicy policy)
        {
            if (sanitizers == null)
            {
                return;
            }

            // De-duplicate our list
            var apis = new HashSet<string>();
            // Only the first sanitizer with a given Api is tried. A later duplicate is skipped
            // even when the builder returned null for the first, and that Api then contributes no
            // rule.
            for (var c = 0; c < sanitizers.Count; ++c)
            {
                var controlDef = sanitizers[c];
                if (!apis.Add(controlDef.Api))
                {
                    continue;
                }

                var rule = ControlRuleBuilder.CreateForSanitizerFromTeamServer(controlDef);
                if (rule == null)
                {
                    continue;
                }
                policy.SigRules.Add(rule);
            }
        }

        private static void AddValidatorRules(List<Validator> validators, AgentPolicy policy)
        {
            if (validators == null)
            {
                return;
            }

            // De-duplicate our list
            var apis = new HashSet<string>();
            // Validators keep their own set, so an Api already used by a sanitizer is still added
            // as a validator rule.
            for (var c = 0; c < validators.Count; ++c)
            {
                var controlDef = validators[c];
                if (!apis.Add(controlDef.Api))
                {
                    continue;
                }

                var rule = ControlRuleBuilder.CreateForValidatorFromTeamServer(controlDef);
                if (rule == null)
                {
                    continue;
                }
                policy.SigRules.Add(rule);
            }
        }
    }
}
