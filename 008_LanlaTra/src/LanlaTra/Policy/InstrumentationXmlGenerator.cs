/*
 * Turns a list of signature rules and a list of protect rules into one compact XML string under a
 * single instrumentation root. Each section comes from a private helper that picks its rules out
 * of the shared list by runtime type, so one list can feed several sections. Skip rules are kept
 * out of sensors and get their own sections. Only rasp is left out entirely when it has nothing to
 * hold.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Policy.Protect;
using LanlaTra.Policy.Tech;

namespace LanlaTra.Policy
{
    public static class InstrumentationXmlGenerator
    {
        /// <summary>
        /// sigRules must not be null, since every signature helper enumerates it directly;
        /// raspRules may be null or empty.
        /// </summary>
        public static string GetInstrumentationXml(List<Rule> sigRules, List<ProtectRule> raspRules)
        {
            // Argument order fixes child order; a null from GetProtectRulesXml is skipped by
            // XElement, so no rasp element is written.
            var xmlDoc = new XDocument(
                new XElement("instrumentation",
                    GetCommonInstrumentationXml(sigRules),
                    GetComponentsXml(sigRules),
                    GetTechnologyXml(sigRules),
                    GetSkipXml(sigRules),
                    GetSkipViaScopeXml(sigRules),
                    GetProtectRulesXml(raspRules)
                )
            );

            // DisableFormatting writes the document with no indentation or line breaks.
            return xmlDoc.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Returning object lets the empty case yield null for the caller to drop. Only
        /// ProtectHookMethodRule and ProtectSkipAnalysisViaScopeRule items are written; both child
        /// elements appear even if one has no matches.
        /// </summary>
        private static object GetProtectRulesXml(IList<ProtectRule> raspRules)
        {
            if (raspRules == null || raspRules.Count == 0)
            {
                return null;
            }

            // A hook method without a Source gets no source attribute, because the null child is
            // dropped.
            return new XElement("rasp",
                new XElement("hook-methods", raspRules.OfType<ProtectHookMethodRule>()
                    .Select(m =>
                        new XElement("m",
                            new XAttribute("name", m.Name),
                            new XAttribute("signature", m.MethodSignature),
                            new XAttribute("transform", m.Transform),
                            m.Source == null ? null : m.Source.ToXAttribute(),
                            new XAttribute("inherit", m.Inherit.ToString()),
                            new XAttribute("actionId", m.ActionId)
                        )
                    )
                ),
                new XElement("skip-via-scope", raspRules.OfType<ProtectSkipAnalysisViaScopeRule>()
                    .Select(m =>
                        new XElement("m",
                            new XAttribute("name", m.Name),
                            new XAttribute("signature", m.MethodSignature),
                            new XAttribute("transform", m.Transform),
                            new XAttribute("inherit", m.Inherit.ToString()),
                            new XAttribute("actionId", m.ActionId)
                        )
                    )
                )
            );
        }

        /// <summary>
        /// The three child elements are written even when empty, e.g. an empty database element
        /// when there are no database rules.
        /// </summary>
        private static XElement GetComponentsXml(IList<Rule> sigRules)
        {
            var databases = sigRules.OfType<ComponentDatabaseRule>();
            var ldapCases = sigRules.OfType<ComponentLdapRule>();
            var wsRules = sigRules.OfType<ComponentWsRule>();

            return new XElement("components",
                new XElement("database",
                    databases.Select(db => db.ToXElement())
                ),
                new XElement("ldap",
                    ldapCases.Select(ldap => ldap.ToXElement())
                ),
                new XElement("ws",
                    wsRules.Select(ws => ws.ToXElement())
                )
            );
        }

        private static XElement GetTechnologyXml(IList<Rule> sigRules)
        {
            var technologyRules = sigRules.OfType<TechnologyRule>();

            return new XElement("technologies",
                technologyRules.Select(tech => tech.ToXElement())
            );
        }

        /// <summary>
        /// Entries here are named method, unlike the m entries in the rasp section.
        /// </summary>
        private static XElement GetSkipXml(IList<Rule> sigRules)
        {
            var skipAnalysis = sigRules.OfType<SkipAnalysisRule>();

            return new XElement("skip-analysis",
                skipAnalysis.Select(skip => new XElement("method",
                    new XAttribute("name", skip.Name),
                    new XAttribute("signature", skip.MethodSignature),
                    new XAttribute("restrictedToGet", skip.RestrictedToGet),
                    new XAttribute("actionId", skip.ActionId)
                ))
            );
        }

        /// <summary>
        /// Same shape as GetSkipXml without restrictedToGet; this section is separate from the
        /// skip-via-scope nested in rasp.
        /// </summary>
        private static XElement GetSkipViaScopeXml(IList<Rule> sigRules)
        {
            var skipViaScope = sigRules.OfType<SkipViaScopeRule>();

            return new XElement("skip-via-scope",
                skipViaScope.Select(skip => new XElement("method",
                    new XAttribute("name", skip.Name),
                    new XAttribute("signature", skip.MethodSignature),
                    new XAttribute("actionId", skip.ActionId)
                ))
            );
        }

        /// <summary>
        /// Emits one element per rule in list order; skip rules are left out because GetSkipXml and
        /// GetSkipViaScopeXml write them.
        /// </summary>
        private static XElement GetCommonInstrumentationXml(List<Rule> sigRules)
        {
            // Build XElements by preserving their input order
            var rulesByType = new List<XElement>(sigRules.Count);
            foreach (var rule in sigRules)
            {
                if (rule is SkipAnalysisRule)
                {
                    continue;
                }

                if (rule is SkipViaScopeRule)
                {
                    continue;
                }

                // Branches are tried in order, so a rule matching several of these types takes the
                // first one.
                if (rule is PropagatorRule pr)
                {
                    rulesByType.Add(AddToRuleXml(pr, pr.Operation));
                }
                else if (rule is TriggerRule tr)
                {
                    rulesByType.Add(AddToRuleXml(tr, tr.Operation));
                }
                else if (rule is SourceRule sr)
                {
                    rulesByType.Add(AddToRuleXml(sr, sr.Operation));
                }
                else
                {
                    rulesByType.Add(rule.GetCommonInstrumentationXml());
                }
            }
            
            return new XElement("sensors", rulesByType);
        }

        /// <summary>
        /// OperationType.NONE leaves the rule's own XML unchanged, so such a rule gets no operation
        /// attribute.
        /// </summary>
        private static XElement AddToRuleXml(Rule rule, OperationType operation) {
            XElement ruleXml = rule.GetCommonInstrumentationXml();
            
            if (operation != OperationType.NONE) {
                ruleXml.Add(new XAttribute("operation", OperationHelper.GetOperationTypeAsString(operation)));
            }
            
            return ruleXml;
        }
    }
}
