/*
 * Reports a single finding when the authorization section of a web config has no deny element that
 * covers everyone or anonymous users, or when there is no such section at all. Evaluate fetches
 * the section, and TryEvaluateConfigurationSection scans its children for a qualifying deny. The
 * injected builder turns a positive result into the finding. Position does not matter here: a
 * qualifying deny anywhere in the section clears the finding. Evaluate returns null when nothing
 * is reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class AuthorizationMissingDenyRule : IConfigFileRule
    {
        public string Id => "authorization-missing-deny";

        private readonly IConfigVulnerabilityBuilder _builder;

        public AuthorizationMissingDenyRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            List<FindingSensors> findings = default;

            var configSection = webConfig.GetConfigSection(SectionName.Authorization);
            // A null section or node still reaches the check, where it counts as missing and
            // produces a finding.
            if (TryEvaluateConfigurationSection(configSection?.Node))
            {
                var vuln = _builder.Build(Id, webConfig, configSection);
                AddFinding(ref findings, vuln);
            }

            return findings;
        }

        private static void AddFinding(ref List<FindingSensors> findings, FindingSensors vuln)
        {
            if (findings == default)
            {
                findings = new List<FindingSensors>();
            }

            findings.Add(vuln);
        }

        /// <summary>
        /// Starts from true and flips to false on the first deny element with a roles attribute, or
        /// with "*" or "?" among its users. Example: &lt;allow users="*"/&gt;&lt;deny
        /// users="bob"/&gt; stays true, since only a named user is denied.
        /// </summary>
        private static bool TryEvaluateConfigurationSection(XmlNode authorizationNode)
        {
            if (authorizationNode == default)
            {
                return true;
            }

            var result = true;
            var allowDenyChildNodes = authorizationNode.ChildNodes;

            if (allowDenyChildNodes == default)
            {
                return result;
            }
            
            foreach (XmlNode childNode in allowDenyChildNodes)
            {
                if (IsDenyNode(childNode))
                {
                    var denyRoles = GetRolesFromBlock(childNode);
                    // String.Split always returns at least one element, so any roles attribute,
                    // even an empty one, satisfies this test.
                    if (denyRoles != default && denyRoles.Length > 0)
                    {
                        result = false;
                        break;
                    }

                    var denyUsers = GetUsersFromBlock(childNode);
                    if (denyUsers != default && denyUsers.Any(
                            u => string.Equals("*", u, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals("?", u, StringComparison.OrdinalIgnoreCase)))
                    {
                        result = false;
                        break;
                    }
                }
            }

            return result;
        }

        private static bool IsDenyNode(XmlNode node)
        {
            return string.Equals("deny", node.Name, StringComparison.OrdinalIgnoreCase);
        }

        private static string[] GetUsersFromBlock(XmlNode node)
        {
            var userNode = node.SelectSingleNode("@users");
            if (userNode == default)
            {
                return default;
            }

            var users = userNode.Value;

            if (users == default)
            {
                return default;
            }

            return users.Split(',');
        }

        /// <summary>
        /// Same parsing as GetUsersFromBlock, applied to the roles attribute; returns null when
        /// that attribute is absent.
        /// </summary>
        private static string[] GetRolesFromBlock(XmlNode node)
        {
            var roleNode = node.SelectSingleNode("@roles");
            if (roleNode == default)
            {
                return default;
            }

            var users = roleNode.Value;

            if (users == default)
            {
                return default;
            }

            return users.Split(',');
        }
    }
}
