/*
 * Builds an agent policy adjusted to the feature settings read through IConfig. When assess is on,
 * sanitizer and validator APIs from the features become ControlRule entries, and stars on the
 * parameters of each signature pick the data sources; when it is off, assessment signature rules
 * are removed instead. Technology, database, LDAP and web-call rules are then filtered by
 * inventory flags, and protect rules are cleared when protect is off. The signature helpers strip
 * the stars to form each rule's signature and map them to parameter indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Policy.Protect;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Tech;

namespace DalteNo.Policy
{
    /// <summary>
    /// This class modifies the AgentPolicy based on the ServerFeatures from Team Server
    /// </summary>
    public static partial class TeamServerRulesHelper
    {
        public static AgentPolicy GetPolicyModifiedByServerFeatures(IConfig config, AgentPolicy originalPolicy, ServerFeatureConfig featureConfig)
        {
            // On null input the original reference is returned as is (possibly null), without
            // copying or filtering.
            if (originalPolicy == null || featureConfig == null)
            {
                Logging.LogError("Policy and Features were not set on the server before XML was requested");
                return originalPolicy;
            }

            // Every change below is made on the result of Copy, which is what this method returns.
            AgentPolicy policy = originalPolicy.Copy();
            var settings = featureConfig.Features;
            bool assessEnabled = config.GetBoolValue("assess.enable", settings);

            if (assessEnabled)
            {
                List<Sanitizer> sanitizers = featureConfig.Features.Assess.Sanitizers;

                if (sanitizers.Count > 0)
                {
                    // Sanitizers and validators each get their own try, so a failure in one still
                    // lets the other be added; rules added before an exception stay in the policy.
                    try
                    {
                        AddSanitizerRules(policy, sanitizers);
                    }
                    catch (Exception e)
                    {
                        Logging.LogError("Error adding level one sanitizer rules:{0}.", e.ToString());
                    }
                }

                List<Validator> validators = featureConfig.Features.Assess.Validators;

                if (validators.Count > 0)
                {
                    try
                    {
                        AddValidatorRules(policy, validators);
                    }
                    catch (Exception e)
                    {
                        Logging.LogError("Error adding level one validator rules:{0}.", e.ToString());
                    }
                }
            }
            else
            {
                // With assess off, no sanitizer or validator rules are added, and only signature
                // rules whose type is not Assessment are kept.
                policy.SigRules = policy.SigRules.FindAll(
                    r => r.RuleType != RuleType.Assessment);
            }

            bool inventoryEnabled = config.GetBoolValue("inventory.enable", settings);
            bool monitorDb = config.GetBoolValue("inventory.inspect_database", settings);
            bool monitorLdap = config.GetBoolValue("inventory.inspect_ldap", settings);
            bool monitorWebCalls = config.GetBoolValue("inventory.inspect_web_calls", settings);

            // Technology rules are dropped only when both inventory and assess are off, while each
            // component rule type follows its own flag regardless of inventory.enable; for
            // example, inventory.enable true with inspect_database false still removes
            // ComponentDatabaseRule entries.
            policy.SigRules = policy.SigRules.FindAll(
                s =>
                {
                    // Technology
                    if (!inventoryEnabled && !assessEnabled && s as TechnologyRule != null)
                    {
                        return false;
                    }
                    // Database
                    if (!monitorDb && s as ComponentDatabaseRule != null)
                    {
                        return false;
                    }
                    // LDAP
                    if (!monitorLdap && s as ComponentLdapRule != null)
                    {
                        return false;
                    }
                    // Web calls
                    if (!monitorWebCalls && s as ComponentWsRule != null)
                    {
                        return false;
                    }

                    return true;
                });

            // Remove protect rules if protect is disabled
            bool protectEnabled = config.GetBoolValue("protect.enable", settings);
            if (!protectEnabled)
            {
                // An empty list is assigned rather than null, so later code can still iterate
                // ProtectRules.
                policy.ProtectRules = new List<DalteNo.Policy.Protect.ProtectRule>();
            }

            return policy;
        }

        private static void RemoveDisabledSignatureBasedRules(AgentPolicy policy, IList<string> disabledRules)
        {
            // Builds a new list that keeps, in their original order, the rules whose Name is not
            // in disabledRules.
            List<Rule> allRules = new List<Rule>();
            foreach (Rule rule in policy.SigRules)
            {
                if (!disabledRules.Contains(rule.Name))
                {
                    allRules.Add(rule);
                }
            }
            policy.SigRules = allRules;
        }

        private static void AddSanitizerRules(AgentPolicy policy, IList<Sanitizer> sanitizers)
        {
            HashSet<string> signatures = new HashSet<string>();
            foreach (Sanitizer s in sanitizers)
            {
                string signature = StripStarsFromSignature(s.Api);
                // Duplicates are detected after stripping stars, so "Foo(String*)" and
                // "Foo(String)" count as the same signature; only the first one is added, and its
                // stars decide the sources.
                if (signatures.Add(signature)) // Returns true if the hash set doesn't contain it already so we avoid duplicates
                {
                    int[] parameterIndexes = GetParameterIndexesFromSignature(s.Api);
                    // One Parameter source is created for each starred index, and there is always
                    // at least one because the parser falls back to index 0.
                    DataPointer[] sources = CreateSourcesForParameterIndexes(parameterIndexes);

                    CommonRuleDetails details = new CommonRuleDetails(signature, -1, true, false, true, false, false, null);
                    // A sanitizer marks its return value as the target: data entering through the
                    // source parameters counts as encoded on the way out.
                    ControlRule newRule = new ControlRule("sanitizers", details, "CUSTOM_ENCODED", new DataPointer("target", DataPointerType.Return), sources, TagCommand.CONTROL_SANITIZER);
                    policy.SigRules.Add(newRule);

                    Logging.LogInfo("Adding sanitizer from Team server. Signature: {0}, source: {1}", signature, parameterIndexes);
                }
            }
        }

        private static DataPointer[] CreateSourcesForParameterIndexes(int[] parameterIndexes)
        {
            List<DataPointer> source = new List<DataPointer>();
            for (int i = 0; i < parameterIndexes.Length; i++)
            {
                source.Add(new DataPointer("source", DataPointerType.Parameter, parameterIndexes[i]));
            }
            return source.ToArray();
        }

        private static void AddValidatorRules(AgentPolicy policy, IList<Validator> validators)
        {
            HashSet<string> signatures = new HashSet<string>();
            foreach (Validator v in validators)
            {
                string signature = StripStarsFromSignature(v.Api);
                if (signatures.Add(signature)) // Returns true if the hash set doesn't contain it already so we avoid duplicates
                {
                    int[] parameterIndexes = GetParameterIndexesFromSignature(v.Api);
                    DataPointer[] sources = CreateSourcesForParameterIndexes(parameterIndexes);
                    DataPointer target;
                    // The target is the first source's parameter; for example, "M(a, b*, c*)"
                    // gives sources 1 and 2 and target 1, so a validator marks its own first
                    // checked argument.
                    if (sources != null && sources.Length > 0)
                    {
                        target = new DataPointer("target", DataPointerType.Parameter, sources[0].ParameterIndex);
                    }
                    else
                    {
                        target = new DataPointer("target", DataPointerType.Parameter, 0);
                    }

                    CommonRuleDetails details = new CommonRuleDetails(signature, -1, true, false, true, false, false, null);
                    ControlRule newRule = new ControlRule("validators", details, "LIMITED_CHARS", target, sources, TagCommand.CONTROL_VALIDATOR);
                    policy.SigRules.Add(newRule);

                    Logging.LogInfo("Adding validator from Team server. Signature: {0}, source: {1}", signature, sources);
                }
            }
        }

        private static int[] GetParameterIndexesFromSignature(string api)
        {
            try
            {
                // Only the first "(" and the first ")" are used, so any nested or later
                // parentheses are not parsed separately.
                int indexOfOpenParen = api.IndexOf("(");
                int indexOfCloseParen = api.IndexOf(")");
                // The text between the parentheses is split on commas and each part is trimmed;
                // "Enc(string, int*)" yields ["string", "int*"], and "Enc()" yields a single empty
                // entry.
                List<string> parameters = api.Substring(indexOfOpenParen+1, indexOfCloseParen - indexOfOpenParen - 1).Split(',').Select(p => p.Trim()).ToList();
                List<int> sourceParameters = new List<int>();
                for (int i = 0; i < parameters.Count; i++)
                {
                    if (parameters[i].EndsWith("*"))
                    {
                        sourceParameters.Add(i);
                    }
                }

                // Note - an assumption is made, that if no parameter is specified that implies the first parameter
                if (sourceParameters.Count == 0)
                {
                    // For example, "Enc(string, int)" has no star, so it yields [0], the same as
                    // "Enc(string*, int)".
                    sourceParameters.Add(0);
                }
                return sourceParameters.ToArray();
            }
            catch (Exception e)
            {
                Logging.LogWarning("Error parsing source parameters in level one signature({0}). Exception: {1}", api, e);
                // Any parse failure, such as a null api or a ")" before the "(" giving a negative
                // Substring length, falls back to parameter 0, matching the no-star case.
                return new int[1] { 0 };
            }
        }

        private static string StripStarsFromSignature(string sig)
        {
            // A null or whitespace signature becomes String.Empty, so all such entries share one
            // deduplication key and only the first of them is turned into a rule.
            if (sig.IsNullOrWhiteSpace())
            {
                Logging.LogWarning("Empty level one rule signature.");
                return String.Empty;
            }

            // Every star is removed, not only a trailing one, so the result is the plain API
            // signature used as the rule's name and deduplication key.
            return sig.Replace("*", String.Empty);
        }
    }
}
