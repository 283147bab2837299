/*
 * Adjusts an agent policy to the configuration and adds the assess security-control rules that the
 * team server sends. GetPolicyModifiedByConfiguration works on a copy and drops the assessment,
 * protect, technology and component rules whose features are turned off.
 * AddAssessSecurityControlsToPolicy instead changes the given policy, appending one rule per
 * distinct sanitizer or validator API.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Protect;
using DalteNo.Policy.Protect.Signatures;
using DalteNo.Policy.Tech;
using DalteNo.TeamServerMessages;
using System.Collections.Generic;
using DalteNo.CommonConfig.Constants;

namespace DalteNo.Policy
{
    public static partial class TeamServerRulesHelper
    {
        public static AgentPolicy GetPolicyModifiedByConfiguration(IConfiguration config, AgentPolicy originalPolicy, ServerFeatureConfig featureConfig)
        {
            // With a missing policy or feature config nothing is filtered, and the original, which
            // may be null, is returned unchanged.
            if (originalPolicy == null || featureConfig == null)
            {
                Logging.LogError("Error setting policy with team server post messages");
                return originalPolicy;
            }
            // Filtering runs on the copy, so the caller's policy keeps its full rule set.
            var appliedPolicy = originalPolicy.Copy();
            bool isAssessEnabled;
            bool inventoryEnabled;
            bool monitorDb;
            bool monitorLdap;
            bool monitorWebCalls;

            // Each flag is read from config, whose values already carry the server features.
            isAssessEnabled = config.GetBoolValue(telrario.assess_enable);
            if (!isAssessEnabled)
            {
                // Remove Assess related rules from Sig rules
                appliedPolicy.SigRules = appliedPolicy.SigRules.FindAll(r => r.RuleType != RuleType.Assessment);
            }

            inventoryEnabled = config.GetBoolValue(telrario.inventory_enable);
            // Protect rules live in their own list, so disabling protect empties that list rather
            // than filtering SigRules.
            if (!config.GetBoolValue(telrario.protect_enable))
            {
                // Remove protection rules
                appliedPolicy.ProtectRules = new List<ProtectRule>();
            }

            monitorDb = config.GetBoolValue(telrario.inventory_inspect_database);
            monitorLdap = config.GetBoolValue(telrario.inventory_inspect_ldap);
            monitorWebCalls = config.GetBoolValue(telrario.inventory_inspect_web_calls);

            // Filter rules based on current settings
            appliedPolicy.SigRules = appliedPolicy.SigRules.FindAll(delegate (Rule s)
            {
                // Technology rules stay if either inventory or assess is on. For example, with
                // assess off and inventory on they are kept, while the assessment rules were
                // already removed above.
                if ((!inventoryEnabled && !isAssessEnabled) && s is TechnologyRule)
                {
                    return false;
                }
                if (monitorDb == false && s is ComponentDatabaseRule)
                {
                    return false;
                }

                if (monitorLdap == false && s is ComponentLdapRule)
                {
                    return false;
                }

                if (monitorWebCalls == false && s is ComponentWsRule)
                {
                    return false;
                }
                return true;
            });
            return appliedPolicy;
        }

        public static void AddAssessSecurityControlsToPolicy(AssessFeatures assessFeatures, AgentPolicy policy)
        {
            if (policy == null)
                return;

            if (assessFeatures == null)
                return;

            AddSanitizers(assessFeatures.Sanitizers, policy);
            AddValidators(assessFeatures.Validators, policy);
        }

        private static void AddSanitizers(List<Sanitizer> sanitizers, AgentPolicy policy)
        {
            if (sanitizers == null)
                return;

            // Deduplication is by Api, and the first occurrence wins, only within this sanitizer
            // list. Rules already in SigRules and validators with the same Api are not checked. A
            // later duplicate is skipped even if the first one produced no rule.
            var sigsSeen = new HashSet<string>();

            for (var i = 0; i < sanitizers.Count; i++)
            {
                var sanitizer = sanitizers[i];
                if (!sigsSeen.Add(sanitizer.Api))
                    continue;

                var rule = ControlRuleBuilder.CreateForSanitizerFromTeamServer(sanitizer);
                // A sanitizer the builder cannot turn into a rule is skipped without error.
                if (rule == null)
                    continue;
                
                policy.SigRules.Add(rule);
            }
        }

        private static void AddValidators(List<Validator> validators, AgentPolicy policy)
        {
            if (validators == null)
                return;

            var sigsSeen = new HashSet<string>();

            for (var i = 0; i < validators.Count; i++)
            {
                var validator = validators[i];
                // The same rule as for sanitizers applies: only the first validator per Api is
                // tried.
                if (!sigsSeen.Add(validator.Api))
                    continue;

                var rule = ControlRuleBuilder.CreateForValidatorFromTeamServer(validator);
                if (rule == null)
                    continue;

                policy.SigRules.Add(rule);
            }
        }
    }
}
