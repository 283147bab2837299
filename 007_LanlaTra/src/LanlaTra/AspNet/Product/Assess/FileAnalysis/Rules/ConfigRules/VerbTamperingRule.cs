/*
 * Flags authorization rules in the nearest authorization section that restrict or permit access by
 * HTTP verb. Evaluate reads only that section, without walking parents, and visits its child nodes
 * from last to first while tracking whether a deny-all rule has been seen.
 * EvaluateAuthorizationRule classifies each node, using the helpers to read its verbs and users
 * attributes. Each Deny or Allow result adds a finding built from the section, so one section can
 * yield several identical findings. The list is returned only when it is non-empty; otherwise the
 * result is null.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LanlaTra.Model.Trace;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class VerbTamperingRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;
        public string Id { get { return "verb-tampering"; } }
        public bool AppliesToLocations { get { return true; } }

        public VerbTamperingRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            List<FindingSensors> findings = new List<FindingSensors>();

            var authSection = webConfig.GetConfigSection(SectionName.Authorization);
            var setting = authSection;
            if (setting != null)
            {
                var hasDenyAll = false;
                // Walking backwards means hasDenyAll is true exactly when a deny-all rule appears
                // later in the document than the current node.
                for (var index = setting.Node.ChildNodes.Count - 1; index >= 0; index--)
                {
                    var node = setting.Node.ChildNodes[index];
                    switch (EvaluateAuthorizationRule(node, hasDenyAll))
                    {
                        case AuthorizationRuleFindingType.Allow:
                        case AuthorizationRuleFindingType.Deny:
                            findings.Add(_builder.Build(Id, webConfig, setting));
                            break;
                        case AuthorizationRuleFindingType.DenyAll:
                            if (!hasDenyAll)
                            {
                                hasDenyAll = true;
                            }
                            break;
                    }
                }
            }

            return findings.Count > 0 ? findings
                                      : null;
        }

        /// <summary>
        /// Any deny rule carrying a verbs attribute is reported outright. A deny rule without verbs
        /// becomes DenyAll when its users include "*" or "?" or are absent. An allow rule is
        /// reported only when it lists verbs, none of them "*" or "?", and no deny-all follows it.
        /// Everything else is OK.
        /// </summary>
        private AuthorizationRuleFindingType EvaluateAuthorizationRule(XmlNode authorizationRule, bool hasDenyAll)
        {
            string[] ruleVerbs = GetRuleVerbs(authorizationRule);
            if (IsDenyRule(authorizationRule))
            {
                if (ruleVerbs.Length != 0)
                {
                    return AuthorizationRuleFindingType.Deny;
                }

                if (AreValuesAllOrAnonymous(GetRuleUsers(authorizationRule)))
                {
                    return AuthorizationRuleFindingType.DenyAll;
                }
            }
            else if (IsAllowRule(authorizationRule) &&
                     !AreValuesAllOrAnonymous(ruleVerbs)
                     && !hasDenyAll)
            {
                return AuthorizationRuleFindingType.Allow;
            }

            return AuthorizationRuleFindingType.OK;
        }

        private static bool IsAllowRule(XmlNode rule)
        {
            return string.Equals("allow", rule.Name, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDenyRule(XmlNode rule)
        {
            return string.Equals("deny", rule.Name, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Splits the users attribute on commas without trimming, and returns an empty array when
        /// the attribute is absent.
        /// </summary>
        private static string[] GetRuleUsers(XmlNode rule)
        {
            var node = rule.SelectSingleNode("@users");
            string[] values = null;
            if (node != null)
            {
                var value = node.Value;
                if (value != null)
                {
                    values = value.Split(',');
                }
            }

            return values ?? Array.Empty<string>();
        }


        private static string[] GetRuleVerbs(XmlNode rule)
        {
            var node = rule.SelectSingleNode("@verbs");
            string[] values = null;
            if (node != null)
            {
                var value = node.Value;
                if (value != null)
                {
                    values = value.Split(',');
                }
            }

            return values ?? Array.Empty<string>();
        }


        /// <summary>
        /// Entries are trimmed before comparison, so verbs="GET, POST" gives "GET" and "POST";
        /// neither matches, and the method returns false. An empty array returns true, which counts
        /// a missing attribute the same as "*".
        /// </summary>
        private static bool AreValuesAllOrAnonymous(string[] values)
        {
            for (var i = 0; i < values.Length; i++)
            {
                var item = values[i].Trim();
                if (item == "*" || item == "?")
                {
                    return true;
                }
            }
            return values.Length == 0;
        }

        private enum AuthorizationRuleFindingType
        {
            OK,
            Allow,
            Deny,
            DenyAll
        }
    }
}
