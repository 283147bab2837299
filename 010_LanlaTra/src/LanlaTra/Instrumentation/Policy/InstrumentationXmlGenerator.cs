/*
 * Turns signature rules and protect (rasp) rules into one "instrumentation" XML string. The root
 * gets its sections in a fixed order: sensors from every sig rule except skip rules, then
 * components grouped into database, ldap and ws, then sig skip-via-scope methods, and last a rasp
 * section only when protect rules exist. Each section selects its rules by runtime type, so one
 * list can hold mixed rule kinds. Per-rule markup comes from the rules' own
 * GetCommonInstrumentationXml or ToXElement; this class only wraps it and adds attributes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Instrumentation.Policy.Tech;

namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// Builds xml from the loaded Policies
    /// </summary>
    public static class InstrumentationXmlGenerator
    {
        /// <summary>
        /// Gets xml for instrumentation from the current Policy
        /// </summary>
        /// <param name="sigRules">the list of configured sig rules </param>
        /// <param name="raspRules">the list of configured rasp rules</param>
        /// <returns>string of the xml for instrumentation</returns>
        public static string GetInstrumentationXml(List<Rule> sigRules, List<ProtectRule> raspRules)
        {
            // Arguments are evaluated left to right, so GetCommonInstrumentationXml reads
            // sigRules.Count first and a null sigRules throws before any other section is built; a
            // null returned for rasp is ignored by XElement, so no rasp child appears.
            XElement root = new XElement
            (
                "instrumentation",
                GetCommonInstrumentationXml(sigRules),
                GetComponentsXml(sigRules),
                GetSkipViaScopeXml(sigRules),
                GetProtectRulesXml(raspRules)
            );
            // Disabling formatting yields a single line with no indentation.
            return root.ToString(SaveOptions.DisableFormatting);
        }

        private static object GetProtectRulesXml(IList<ProtectRule> raspRules)
        {
            // Null or empty protect rules give no rasp element, unlike the sig sections, which are
            // always present even when empty.
            if (raspRules == null || raspRules.Count == 0)
            {
                return null;
            }
            // Hook methods carry a source attribute only when Source is not null; skip entries
            // here never have one.
            return new XElement("rasp", 
                new XElement("hook-methods",
                    raspRules
                        .OfType<ProtectHookMethodRule>()
                        .Select(m => new XElement("m",
                            new XAttribute("name", m.Name),
                            new XAttribute("signature", m.MethodSignature),
                            new XAttribute("transform", m.Transform),
                            m.Source == null ? null : m.Source.ToXAttribute(),
                            new XAttribute("inherit", m.Inherit.ToString()),
                            new XAttribute("actionId", m.ActionId)))),
                new XElement("skip-via-scope",
                    raspRules
                        .OfType<ProtectSkipAnalysisViaScopeRule>()
                        .Select(m => new XElement("m",
                            new XAttribute("name", m.Name),
                            new XAttribute("signature", m.MethodSignature),
                            new XAttribute("transform", m.Transform),
                            new XAttribute("inherit", m.Inherit.ToString()),
                            new XAttribute("actionId", m.ActionId)))));
        }

        /// <summary>
        /// Component rules also appear under sensors, since GetCommonInstrumentationXml skips only
        /// SkipViaScopeRule; the database, ldap and ws elements are written even with no matching
        /// rules.
        /// </summary>
        private static XElement GetComponentsXml(IList<Rule> sigRules)
        {
            IEnumerable<ComponentDatabaseRule> databaseRules = sigRules.OfType<ComponentDatabaseRule>();
            IEnumerable<ComponentLdapRule> ldapRules = sigRules.OfType<ComponentLdapRule>();
            IEnumerable<ComponentWsRule> wsRules = sigRules.OfType<ComponentWsRule>();
            return new XElement("components",
                new XElement("database", 
                    databaseRules.Select(db => db.ToXElement())),
                new XElement("ldap", 
                    ldapRules.Select(ldap => ldap.ToXElement())),
                new XElement("ws", 
                    wsRules.Select(ws => ws.ToXElement())));
        }

        private static XElement GetSkipViaScopeXml(IList<Rule> sigRules)
        {
            IEnumerable<SkipViaScopeRule> skipViaScopeRules = sigRules.OfType<SkipViaScopeRule>();
            // Sig skip entries are "method" elements, while rasp skip entries are "m" elements.
            return new XElement("skip-via-scope",
                     skipViaScopeRules
                        .Select(skip =>
                            new XElement("method",
                                new XAttribute("name", skip.Name),
                                new XAttribute("transform", skip.Transform),
                                new XAttribute("signature", skip.MethodSignature),
                                new XAttribute("actionId", skip.ActionId)))
                    );
        }

        private static XElement GetCommonInstrumentationXml(List<Rule> sigRules)
        {
            // Capacity is the full rule count, an upper bound because skip rules are dropped.
            List<XElement> ruleXml = new List<XElement>(sigRules.Count);

            foreach (Rule rule in sigRules)
            {
                // Skip rules are written only under skip-via-scope, never as sensors.
                if (rule is SkipViaScopeRule)
                {
                    continue;
                }

                XElement commonRuleXml;
                // Type tests run in this order, so a rule matching more than one type takes the
                // first branch; other rule types get their common XML with no operation attribute.
                if (rule is PropagatorRule propRule)
                {
                    commonRuleXml = AddToRuleXml(propRule, propRule.Operation);
                }
                else if (rule is TriggerRule triggerRule)
                {
                    commonRuleXml = AddToRuleXml(triggerRule, triggerRule.Operation);
                }
                else if (rule is SourceRule sourceRule)
                {
                    commonRuleXml = AddToRuleXml(sourceRule, sourceRule.Operation);
                }
                else
                {
                    commonRuleXml = rule.GetCommonInstrumentationXml();
                }
                ruleXml.Add(commonRuleXml);
            }

            return new XElement("sensors", ruleXml);
        }

        /// <summary>
        /// Adds the attribute to the element the rule built and returns that same element.
        /// </summary>
        private static XElement AddToRuleXml(Rule rule, OperationType operation)
        {
            XElement commonRuleXml = rule.GetCommonInstrumentationXml();
            // None is the default and writes no attribute; only other operations add an
            // operation attribute to the rule's element.
            if (operation != OperationType.None)
            {
                commonRuleXml.Add(new XAttribute("operation", OperationHelper.GetOperationTypeAsString(operation)));
            }
            return commonRuleXml;
        }
    }
}
