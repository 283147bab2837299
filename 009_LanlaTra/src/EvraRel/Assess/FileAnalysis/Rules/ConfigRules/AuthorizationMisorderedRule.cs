/*
 * Reports a single finding when the authorization section of a web config lists a deny element
 * after an allow element whose users attribute contains the wildcard "*". Evaluate fetches that
 * section, and TryEvaluateConfigurationSection walks its allow and deny children in document
 * order. The injected builder then turns a positive result into the finding. With no match, or no
 * section at all, Evaluate returns null rather than an empty list.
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
    public class AuthorizationMisorderedRule : IConfigFileRule
    {
        public string Id => "authorization-rules-misordered";

        /// <summary>
        /// Builder that turns the rule Id, the file and the matching section into a FindingSensors;
        /// it is set once in the constructor.
        /// </summary>
        private readonly IConfigVulnerabilityBuilder _builder;

        public AuthorizationMisorderedRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            List<FindingSensors> findings = default;

            var configSection = webConfig.GetConfigSection(SectionName.Authorization);
            // The null-conditional passes a null node when the file has no authorization section,
            // and the check treats that as no finding.
            if (TryEvaluateConfigurationSection(configSection?.Node))
            {
                var vuln = _builder.Build(Id, webConfig, configSection);
                AddFinding(ref findings, vuln);
            }

            return findings;
        }

        /// <summary>
        /// Creates the list on first use, so Evaluate returns null until a finding is added.
        /// </summary>
        private static void AddFinding(ref List<FindingSensors> findings, FindingSensors vuln)
        {
            if (findings == default)
            {
                findings = new List<FindingSensors>();
            }

            findings.Add(vuln);
        }

        /// <summary>
        /// Returns true only when a deny element follows an allow-all. Example: &lt;allow
        /// users="*"/&gt;&lt;deny users="?"/&gt; gives true. The same two elements in reverse order
        /// give false, because the deny is seen before hasAllowAll is set. The deny element's own
        /// users or roles are not examined.
        /// </summary>
        private static bool TryEvaluateConfigurationSection(XmlNode authorizationNode)
        {
            if (authorizationNode == default)
            {
                return false;
            }

            var allowDenyChildNodes = authorizationNode.ChildNodes;
            var hasAllowAll = false;
            var result = false;

            if (allowDenyChildNodes == default)
            {
                return result;
            }

            foreach (XmlNode childNode in allowDenyChildNodes)
            {
                if (IsAllowNode(childNode))
                {
                    // An allow element without a users attribute leaves hasAllowAll unchanged.
                    var users = GetUsersFromBlock(childNode);
                    if (users == default)
                    {
                        continue;
                    }

                    var containsWildCard = users.Any(u => string.Equals("*", u, StringComparison.OrdinalIgnoreCase));
                    if (!containsWildCard)
                    {
                        continue;
                    }

                    hasAllowAll = true;
                    if (hasAllowAll)
                    {
                        continue;
                    }
                }

                // Until an allow-all has been seen, every element, deny included, is skipped.
                if (!hasAllowAll)
                {
                    continue;
                }

                if (!IsDenyNode(childNode))
                {
                    continue;
                }

                // The first qualifying deny ends the walk, since one finding is enough.
                result = true;
                break;
            }

            return result;
        }

        private static bool IsAllowNode(XmlNode node)
        {
            return string.Equals("allow", node.Name, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDenyNode(XmlNode node)
        {
            return string.Equals("deny", node.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits on commas only, so users="a,*" yields ["a","*"] and matches the wildcard test.
        /// Entries keep any surrounding spaces. Returns null when the attribute is absent.
        /// </summary>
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
    }
}
