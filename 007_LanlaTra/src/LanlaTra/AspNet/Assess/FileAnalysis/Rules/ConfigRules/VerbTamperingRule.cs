/*
 * Flags authorization rules in a web.config whose scope is limited by a verbs attribute. It walks
 * the authorization section and then each inherited parent section. Within each section the rule
 * elements are visited from last to first, and a deny-all rule seen on that walk suppresses
 * findings for verb-limited allow rules visited after it. Each deny rule carrying verbs, and each
 * unsuppressed verb-limited allow rule, adds one finding built for the section it sits in, and
 * null is returned when there are none.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class VerbTamperingRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "verb-tampering";
        public bool AppliesToLocations => true;

        public VerbTamperingRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var findings = new List<FindingSensors>();
            FindingSensors finding;
            // Carries across sections as well as across rules, so a deny-all in a child section
            // also covers allow rules in its parents.
            bool hasDenyAll = false;

            var authorizationSection = webConfig.GetConfigSection(SectionName.Authorization);
            for (IConfigSection section = authorizationSection; section != null; section = section.InheritedParent)
            {
                // Reverse order example: children allow verbs="GET" then deny users="*" visit the
                // deny first, which sets the flag, so the allow yields OK; with the two swapped,
                // the allow is visited first and produces a finding.
                for (int i = section.Node.ChildNodes.Count - 1; i >= 0; i--)
                {
                    var denyNode = section.Node.ChildNodes[i];
                    var result = EvaluateAuthorizationRule(denyNode, hasDenyAll);
                    switch (result)
                    {
                        case AuthorizationRuleFindingType.DenyAll:
                            if (!hasDenyAll)
                                hasDenyAll = true; break;
                        case AuthorizationRuleFindingType.Allow:
                        case AuthorizationRuleFindingType.Deny:
                             finding = _builder.Build(Id, webConfig, section);
                            findings.Add(finding);
                            break;
                        default: break;
                    }
                }
            }
            return findings.Count > 0 ? findings : null;
        }

        /// <summary>
        /// Deny rules are classified before the flag is consulted, so a deny with verbs is reported
        /// even after a deny-all. A deny without verbs counts as deny-all when its users list is
        /// missing or holds * or ?, and is OK otherwise.
        /// </summary>
        private AuthorizationRuleFindingType EvaluateAuthorizationRule(XmlNode authorizationRule, bool hasDenyAll)
        {
            var verbs = GetRuleVerbs(authorizationRule);
            var isDenyRule = IsDenyRule(authorizationRule);
            if (isDenyRule)
            {
                // A verbs attribute that is present but empty still splits into one empty entry,
                // so the length is 1 and the rule is reported.
                if (verbs.Length != 0)
                {
                    return AuthorizationRuleFindingType.Deny;
                }
                var users = GetRuleUsers(authorizationRule);
                if (AreValuesAllOrAnonymous(users))
                {
                    return AuthorizationRuleFindingType.DenyAll;
                }
            }
            else if (IsAllowRule(authorizationRule) && !AreValuesAllOrAnonymous(verbs) && !hasDenyAll)
            {
                return AuthorizationRuleFindingType.Allow;
            }
            return AuthorizationRuleFindingType.OK;
        }

        //Case Insensitive
        private static bool IsAllowRule(XmlNode rule) => string.Equals("allow", rule.Name, StringComparison.OrdinalIgnoreCase);
        //Case Insensitive
        private static bool IsDenyRule(XmlNode rule) => string.Equals("deny", rule.Name, StringComparison.OrdinalIgnoreCase);

        // Returns all users to be denied
        private static string[] GetRuleUsers(XmlNode rule)
        {
            string s = rule.SelectSingleNode("@users")?.Value;
            return s?.Split(',') ?? Array.Empty<string>();
        }

        // Returns all verbs of the rule
        private static string[] GetRuleVerbs(XmlNode rule)
        {
            string s = rule.SelectSingleNode("@verbs")?.Value;
            return s?.Split(',') ?? Array.Empty<string>();
        }

        /// <summary>
        /// True when any trimmed entry is * or ?, as in " GET, *", or when the array is empty
        /// because the attribute was missing; "GET,POST" gives false.
        /// </summary>
        private static bool AreValuesAllOrAnonymous(string[] values)
        {
            for (var i = 0; i < values.Length; i++)
            {
                var v = values[i].Trim();
                if (v == "*" || v == "?")
                {
                    return true;
                }
            }
            return values.Length == 0;
        }

        /// <summary>
        /// OK means neither a finding nor a change to the deny-all flag.
        /// </summary>
        private enum AuthorizationRuleFindingType
        {
            OK,
            Allow,
            Deny,
            DenyAll
        }
    }
}
