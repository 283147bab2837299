/*
 * Turns the parsed signature rules and protect rules into one instrumentation XML string.
 * GetInstrumentationXml assembles a fixed sequence of sections under an instrumentation root, each
 * built by a helper that filters the rule list by concrete type with OfType, and it serializes the
 * whole document without indentation. The sensors section takes every rule except the two skip
 * kinds, so component and technology rules appear both there and in their own sections. A helper
 * that returns null adds nothing, because LINQ to XML ignores null content.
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
        public static string GetInstrumentationXml(List<Rule> sigRules, List<ProtectRule> raspRules)
        {
            // The child order here fixes the section order in the output: sensors, components,
            // technologies, skip-analysis, skip-via-scope, then rasp.
            var doc = new XDocument(
             new XElement("instrumentation",
                GetCommonInstrumentationXml(sigRules),
                GetComponentsXml(sigRules),
                GetTechnologyXml(sigRules),
                GetSkipXml(sigRules),
                GetSkipViaScopeXml(sigRules),
                GetProtectRulesXml(raspRules)
             ));

            return doc.ToString(SaveOptions.DisableFormatting);
        }

        private static object GetProtectRulesXml(IList<ProtectRule> raspRules)
        {
            // With no protect rules the rasp element is left out entirely; with at least one, both
            // hook-methods and skip-via-scope are written, even if one of them ends up empty.
            if (raspRules == null || raspRules.Count == 0)
            {
                return null;
            }

            return new XElement("rasp",
                new XElement("hook-methods",
                    raspRules.OfType<ProtectHookMethodRule>().Select(m => new XElement("m",
                        new XAttribute("name", m.Name),
                        new XAttribute("signature", m.MethodSignature),
                        new XAttribute("hookAfter", m.HookAfter),
                        m.Source?.ToXAttribute(),
                        new XAttribute("inherit", m.Inherit.ToString()),
                        new XAttribute("actionId", m.ActionId)
                        ))
                 ),
                new XElement("skip-via-scope",
                    raspRules.OfType<ProtectSkipAnalysisViaScopeRule>().Select(m => new XElement("m",
                        new XAttribute("name", m.Name),
                        new XAttribute("signature", m.MethodSignature),
                        new XAttribute("inherit", m.Inherit.ToString()),
                        new XAttribute("actionId", m.ActionId)

                ))
                 )
            );
        }

        private static XElement GetComponentsXml(IList<Rule> sigRules)
        {
            var databaseRules = sigRules.OfType<ComponentDatabaseRule>();
            var ldapRules = sigRules.OfType<ComponentLdapRule>();
            var wsRules = sigRules.OfType<ComponentWsRule>();

            // The database, ldap and ws children are always written, even when no rule of that
            // kind exists, which gives empty elements.
            var components = new XElement("components",
                new XElement("database", databaseRules.Select(db => db.ToXElement())),
                new XElement("ldap", ldapRules.Select(ldap => ldap.ToXElement())),
                new XElement("ws", wsRules.Select(ws => ws.ToXElement())));

            return components;
        }

        private static XElement GetTechnologyXml(IList<Rule> sigRules)
        {
            var technologyRules = sigRules.OfType<TechnologyRule>();
            return new XElement("technologies", technologyRules.Select(tech => tech.ToXElement()));
        }

        private static XElement GetSkipXml(IList<Rule> sigRules)
        {
            var skipRules = sigRules.OfType<SkipAnalysisRule>();

            // Each skip rule gives a method element with name, signature, restrictedToGet and
            // actionId; a null signature would make the XAttribute constructor throw.
            var skipAnalysisNode = new XElement("skip-analysis", skipRules.Select(skip => new XElement("method",
                                                                                                       new XAttribute("name", skip.Name),
                                                                                                       new XAttribute("signature", skip.MethodSignature),
                                                                                                       new XAttribute("restrictedToGet", skip.RestrictedToGet),
                                                                                                       new XAttribute("actionId", skip.ActionId)    
                                                                                                       )));

            return skipAnalysisNode;
        }

        private static XElement GetSkipViaScopeXml(IList<Rule> sigRules)
        {
            var skipRules = sigRules.OfType<SkipViaScopeRule>();

            var skipViaScopeNode = new XElement("skip-via-scope", skipRules.Select(skip => new XElement("method",
                                                                                                       new XAttribute("name", skip.Name),
                                                                                                       new XAttribute("signature", skip.MethodSignature),
                                                                                                       new XAttribute("actionId", skip.ActionId)    
                                                                                                       )));

            return skipViaScopeNode;
        }

        private static XElement GetCommonInstrumentationXml(List<Rule> sigRules)
        {
            // Sized to the rule count as an upper bound, since skipped rules only make the list
            // shorter.
            var sensorNodes = new List<XElement>(sigRules.Count);
            foreach (var sigRule in sigRules)
            {
                // Skip rules are written only in their own sections; every other rule, including
                // components and technologies, gets a method element here.
                if (sigRule is SkipAnalysisRule || sigRule is SkipViaScopeRule)
                {
                    continue;
                }

                XElement ruleNode = sigRule.GetCommonInstrumentationXml();
                PropagatorRule propRule = sigRule as PropagatorRule;
                if (propRule != null)
                {
                    // Only propagator rules with an operation other than None get an operation
                    // attribute, holding the helper's string form. It is appended after the common
                    // attributes and the dont-inherit children.
                    if (propRule.Operation != OperationType.None)
                    {
                        ruleNode.Add(new XAttribute("operation", OperationHelper.GetOperationTypeAsString(propRule.Operation)));
                    }
                }

                sensorNodes.Add(ruleNode);
            }

            return new XElement("sensors", sensorNodes);
        }
    }
}
