/*
 * Reports an authorization section that has no deny rule covering everyone. It scans the child
 * elements of the section and raises a single finding unless some deny element names roles or
 * lists the user wildcard * or ?. Evaluate fetches the section and EvaluateAuthorizationNode walks
 * its rules. The small helpers read each element's name and split its users and roles attributes
 * on commas. A null result means no finding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    public class AuthorizationMissingDenyRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id => "authorization-missing-deny";

        public bool AppliesToLocations => true;

        public AuthorizationMissingDenyRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        /// <summary>
        /// Only the first returned section is examined; its NextSection chain is not walked here.
        /// </summary>
        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var authorizationSections = webConfig.GetConfigSection(SectionName.Authorization);

            if (authorizationSections is null)
            {
                return null;
            }

            if (EvaluateAuthorizationNode(authorizationSections.Node))
            {
                return new List<FindingSensors>
                {
                    _builder.Build(Id, webConfig, authorizationSections)
                };
            }

            return null;
        }
        
        private static bool EvaluateAuthorizationNode(XmlNode authorizationNode)
        {
            var rules = authorizationNode.ChildNodes;
            // Starts as a finding and is cleared by the first qualifying deny, so a section with
            // no child elements, or with only allow elements, stays reported.
            var findingDetected = true;

            foreach (XmlNode rule in rules)
            {
                if (!IsDenyRule(rule))
                {
                    continue;
                }

                var roles = GetRuleRoleValues(rule);
                if (roles != null)
                {
                    // An empty roles attribute still splits into one empty entry, so roles="" also
                    // clears the finding.
                    if (roles.Length > 0)
                    {
                        findingDetected = false;
                        break;
                    }
                }

                var users = GetRuleUserValues(rule);

                if (users == null)
                {
                    continue;
                }

                // Entries are compared untrimmed: users="admin,?" yields ["admin","?"] and clears
                // the finding, but "admin, ?" yields " ?" and does not.
                if (users.Any(static i => 
                    string.Equals("*", i, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("?", i, StringComparison.OrdinalIgnoreCase)))
                {
                    findingDetected = false;
                    break;
                }
            }

            return findingDetected;
        }

        private static bool IsDenyRule(XmlNode rule)
        {
            return string.Equals("deny", rule.Name, StringComparison.OrdinalIgnoreCase);
        }

        private static string[] GetRuleUserValues(XmlNode rule)
        {
            var users = rule.SelectSingleNode("@users");

            return users?.Value?.Split(',');
        }
        
        private static string[] GetRuleRoleValues(XmlNode rule)
        {
            var roles = rule.SelectSingleNode("@roles");

            return roles?.Value?.Split(',');
        }
    }
}
