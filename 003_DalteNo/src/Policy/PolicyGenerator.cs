/*
 * Serializes in-memory rule lists into XML text for the agent. GetXmlFromRules builds a policy
 * document, and GetInstrumentationXml builds an instrumentation document; both use the same
 * signature rules plus optional protect rules. Most private helpers filter the rule list by rule
 * type with OfType and return one section element. A helper that returns null adds nothing,
 * because LINQ to XML ignores null content. PolicyParser reads the same element and attribute
 * names back into rules.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Protect;
using DalteNo.Policy.Tech;

namespace DalteNo.Policy
{
    /// <summary>
    /// Creates XML documents from rule collections
    /// </summary>
    public static class PolicyGenerator
    {
        /// <summary>
        /// Convert the enabled rules into an agent xml policy
        /// </summary>
        public static string GetXmlFromRules(IList<Rule> sigRules, IList<ProtectRule> raspRules)
        {
            // Sections appear in this argument order, but the parser finds each one by name, so
            // the order only affects the text. A section whose rule type is absent from sigRules
            // is still written as an empty element. The exception is rasp, which is dropped when
            // there are no protect rules.
            var xDocument = new XDocument(
                new XElement("policy",
                    GetControlXml(sigRules),
                    GetSourcesXml(sigRules),
                    GetPropagatorXml(sigRules),
                    GetComponentsXml(sigRules),
                    GetTechnologyXml(sigRules),
                    GetSkipXml(sigRules),
                    GetSkipViaScopeXml(sigRules),
                    GetTriggerXml(sigRules),
                    GetCallbackMethodsXml(sigRules),
                    GetProtectRulesXml(raspRules)
                )
            );
            // OmitDuplicateNamespaces removes repeated namespace declarations on descendant
            // elements; otherwise ToString writes indented text.
            return xDocument.ToString(SaveOptions.OmitDuplicateNamespaces);
        }


        private static object GetProtectRulesXml(IList<ProtectRule> raspRules)
        {
            // Returning null rather than an empty element makes the enclosing XElement constructor
            // skip the rasp section entirely. CreateProtectRulesFromPolicy then returns an empty
            // list for that document.
            if (raspRules == null || raspRules.Count == 0) return null;
            // Each protect rule becomes one m element. A null Source gives null content, which is
            // ignored, so the source attribute is written only when Source is set.
            return new XElement("rasp",
                new XElement("hook-methods",
                    raspRules.Select(m => new XElement("m", new XAttribute("name", m.Name), new XAttribute("signature", m.MethodSignature), new XAttribute("hookAfter", m.HookAfter), new XAttribute("hookUnderAssess", m.AddProtectHookUnderAssess), m.Source?.ToXAttribute(), new XAttribute("inherit", m.Inherit.ToString())))));
        }

        private static object GetCallbackMethodsXml(IList<Rule> sigRules)
        {
            var callbackMethods = sigRules.OfType<CallbackMethodRule>();

            // Callback rules are wrapped twice, first in callbacks and then in callback-methods,
            // which is the nesting CreateCallbackMethods looks for.
            return new XElement("callbacks", new XElement("callback-methods", callbackMethods.Select(method => method.ToXElement())));
        }

        private static XElement GetControlXml(IList<Rule> sigRules)
        {
            // group the tag lists by their id
            var controlRules = sigRules.OfType<ControlRule>().GroupBy(cr => cr.Name);

            // Rules that share a Name become one tag-list. Its tags attribute is taken from the
            // group's first rule only, so a different Tag on a later rule in the same group is not
            // written. For example, three rules named A produce one tag-list with id A and three
            // child elements.
            return new XElement("tag-lists",
                from g in controlRules
                select new XElement("tag-list",
                    new XAttribute("id", g.Key),
                    new XAttribute("tags", g.First().Tag),
                    from rule in g
                    select rule.ToXElement()));
        }

        private static XElement GetSourcesXml(IList<Rule> sigRules)
        {
            // Sources are sorted by Name and propagators below by MethodSignature, so their output
            // order does not depend on input order. The other sections keep list order.
            var sourceRules = from s in sigRules.OfType<SourceRule>()
                orderby s.Name
                select s;

            return new XElement("sources", from s in sourceRules select s.ToXElement());
        }

        private static XElement GetPropagatorXml(IList<Rule> sigRules)
        {
            var propagatorRules = from p in sigRules.OfType<PropagatorRule>()
                orderby p.MethodSignature
                select p;

            return new XElement("propagators", from p in propagatorRules select p.ToXElement());
        }

        private static XElement GetComponentsXml(IList<Rule> sigRules)
        {
            var dbRules = sigRules.OfType<ComponentDatabaseRule>();
            var ldapRules = sigRules.OfType<ComponentLdapRule>();
            var wsRules = sigRules.OfType<ComponentWsRule>();

            // The database, ldap and ws groups are always emitted, even when empty.
            return new XElement("components",
                new XElement("database", from db in dbRules select db.ToXElement()),
                new XElement("ldap", from ldap in ldapRules select ldap.ToXElement()),
                new XElement("ws", from ws in wsRules select ws.ToXElement()));
        }

        private static XElement GetTechnologyXml(IList<Rule> sigRules)
        {
            var techRules = sigRules.OfType<TechnologyRule>();

            return new XElement("technologies", from tech in techRules select tech.ToXElement());
        }

        private static XElement GetSkipXml(IList<Rule> sigRules)
        {
            var skipRules = sigRules.OfType<SkipAnalysisRule>();

            // Skip rules are serialized inline here. restrictedToGet and actionId are read back by
            // CreateSkipAnalysisRules.
            return new XElement("skip-analysis",
                from skip in skipRules
                select new XElement("method",
                    new XAttribute("name", skip.Name),
                    new XAttribute("signature", skip.MethodSignature),
                    new XAttribute("restrictedToGet", skip.RestrictedToGet),
                    new XAttribute("actionId", skip.ActionId)));
        }

        private static XElement GetSkipViaScopeXml(IList<Rule> sigRules)
        {
            var skipRules = sigRules.OfType<SkipViaScopeRule>();

            return new XElement("skip-via-scope",
                from skip in skipRules
                select new XElement("method",
                    new XAttribute("name", skip.Name),
                    new XAttribute("signature", skip.MethodSignature),
                    new XAttribute("actionId", skip.ActionId)));
        }
        
        private static XElement GetTriggerXml(IList<Rule> sigRules)
        {
            // Trigger rules are grouped by Name, so each id becomes one rule element whose pattern
            // holds one event per TriggerRule in the group.
            var triggerRules = sigRules.OfType<TriggerRule>().GroupBy(t => t.Name);

            return new XElement("rules",
                from tg in triggerRules.Select(tg => new { tg, stackBlacklist = tg.Select(t => t.StackBlacklist).FirstOrDefault() })
                select new XElement("rule",
                    new XAttribute("id", tg.tg.Key),
                    new XElement("pattern", from t in tg.tg select t.GetEventAsXElement()), 
                    tg.stackBlacklist.ToXElement())
            );
        }
        
        /// <summary>
        /// Takes concrete Lists, unlike GetXmlFromRules. The sensors section takes the place of the
        /// policy's tag-lists, sources, propagators, rules and callbacks sections; the remaining
        /// sections reuse the same helpers.
        /// </summary>
        public static string GetInstrumentationXml(List<Rule> sigRules, List<ProtectRule> raspRules)
        {
            var xDocument = new XDocument(
                new XElement("instrumentation",
                    GetCommonInstrumentationXml(sigRules),
                    GetComponentsXml(sigRules),
                    GetTechnologyXml(sigRules),
                    GetSkipXml(sigRules),
                    GetSkipViaScopeXml(sigRules),
                    GetProtectRulesXml(raspRules)
                )
            );
            return xDocument.ToString(SaveOptions.OmitDuplicateNamespaces);
        }

        private static XElement GetCommonInstrumentationXml(List<Rule> sigRules)
        {
            var nodeCount = sigRules.Count;
            // The capacity is the full rule count, which is an upper bound because skip rules are
            // left out.
            List<XElement> instrumentationNodes = new List<XElement>(nodeCount);

            foreach (var rule in sigRules)
            {
                // skip-analysis and skip-via-scope rules are handled separately
                if (rule is SkipAnalysisRule || rule is SkipViaScopeRule)
                {
                    continue;
                }

                // Every remaining rule, whatever its type, contributes the element its own
                // GetCommonInstrumentationXml returns.
                XElement sigRuleNode = rule.GetCommonInstrumentationXml();

                // instrumentation rules can also have an operation attribute. if this propagator
                // rule has a non-Void operation, grab the relevant information and add it to the xml
                if (rule is PropagatorRule propagatorRule && propagatorRule.Operation != OperationType.Void)
                {
                    string operationInfo = OperationHelper.GetOperationTypeAsString(propagatorRule.Operation);

                    sigRuleNode.Add(new XAttribute("operation", operationInfo));
                }

                instrumentationNodes.Add(sigRuleNode);
            }

            return new XElement("sensors", instrumentationNodes);
        }
    }
}
