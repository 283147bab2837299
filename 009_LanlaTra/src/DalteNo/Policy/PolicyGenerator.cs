/*
 * Builds XML policy documents from a mixed list of signature rules plus an optional list of
 * protect rules. Each section builder filters the shared rule list by runtime type with OfType, so
 * a rule reaches only the sections for its type. GetXmlFromRules builds the full policy with tag
 * lists, sources, propagators, triggers and callbacks. GetInstrumentationXml builds a smaller
 * document whose sensors section holds each rule's common instrumentation element. The builders
 * share no state, and the order of arguments in each root constructor fixes the order of child
 * sections.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Protect;
using DalteNo.Policy.Tech;

namespace DalteNo.Policy
{
    public static class PolicyGenerator
    {
        public static string GetXmlFromRules(IList<Rule> sigRules, IList<ProtectRule> raspRules)
        {
            var mappedRules = new XDocument(
                new XElement("policy",
                    GetMethodsXml(sigRules),
                    GetSourceeXml(sigRules),
                    GetPropagatorsXml(sigRules),
                    GetComponentsXml(sigRules),
                    GetTechnologiesXml(sigRules),
                    GetSkipAnalysisXml(sigRules),
                    GetSkipViaScopeXml(sigRules),
                    GetTriggersXml(sigRules),
                    GetCallbacksXml(sigRules),
                    GetProtectXml(raspRules)
                )
            );
            // DisableFormatting returns the whole document as one line with no indentation
            // whitespace between elements.
            return mappedRules.ToString(SaveOptions.DisableFormatting);
        }

        private static object GetProtectXml(IList<ProtectRule> raspRules)
        {
            // Returning null leaves out the rasp element, because XElement ignores null content;
            // every other section is emitted even when it is empty.
            if (raspRules is null || raspRules.Count == 0)
            {
                return null;
            }

            return new XElement("rasp", new XElement("hook-methods",
                from r in raspRules
                select new XElement("m",
                    new XAttribute("name", r.Name),
                    new XAttribute("signature", r.MethodSignature),
                    new XAttribute("hookAfter", r.HookAfter),
                    new XAttribute("hookUnderAssess", r.AddProtectHookUnderAssess),
                    r.Source == null ? null : r.Source.ToXAttribute(),
                    new XAttribute("inherit", r.Inherit.ToString()))));
        }

        private static object GetCallbacksXml(IList<Rule> rules)
        {
            var methods = from c in rules.OfType<CallbackMethodRule>() select c.ToXElement();
            // The nested callback-methods element is emitted even when there are no callback
            // rules.
            return new XElement("callbacks", new XElement("callback-methods", methods));
        }

        private static XElement GetMethodsXml(IList<Rule> rules)
        {
            // Control rules sharing a Name merge into one tag-list, and only the first rule's Tag
            // is used. For example, two rules named "X" tagged "a" and "b" give one tag-list with
            // id "X" and tags "a" that contains both rules' XML. Groups follow the order in which
            // each name first appears.
            var tagListsGroup = from c in rules.OfType<ControlRule>() group c by c.Name into g select g;
            return new XElement("tag-lists",
                from g in tagListsGroup
                select new XElement("tag-list",
                    new XAttribute("id", g.Key),
                    new XAttribute("tags", g.First().Tag),
                    from c in g select c.ToXml()));
        }

        private static XElement GetSourceeXml(IList<Rule> rules)
        {
            // Sources are ordered by Name and propagators by MethodSignature, so their output
            // order does not depend on input order; the other sections keep input order.
            var sourceRules = from s in rules.OfType<SourceRule>() orderby s.Name select s;
            return new XElement("sources", from s in sourceRules select s.ToXElement());
        }

        private static XElement GetPropagatorsXml(IList<Rule> rules)
        {
            var propagatorRules = from m in rules.OfType<PropagatorRule>() orderby m.MethodSignature select m;
            return new XElement("propagators", from p in propagatorRules select p.ToXElement());
        }

        private static XElement GetComponentsXml(IList<Rule> rules)
        {
            var techDbRules = from t in rules.OfType<ComponentDatabaseRule>() select t;
            var techLdapRules = from t in rules.OfType<ComponentLdapRule>() select t;
            var techWsRules = from t in rules.OfType<ComponentWsRule>() select t;

            // The database, ldap and ws subsections are always present, even when they are empty.
            return new XElement("components",
                new XElement("database", from d in techDbRules select d.ToXElement()),
                new XElement("ldap", from d in techLdapRules select d.ToXElement()),
                new XElement("ws", from d in techWsRules select d.ToXElement())
            );
        }

        private static XElement GetTechnologiesXml(IList<Rule> rules)
        {
            var techRules = from t in rules.OfType<TechnologyRule>() select t;
            return new XElement("technologies", from t in techRules select t.ToXElement());
        }

        private static XElement GetSkipAnalysisXml(IList<Rule> rules)
        {
            var skipAnalysisRules = from c in rules.OfType<SkipAnalysisRule>() select c;
            // The restrictedToGet attribute is written only here; the skip-via-scope entries below
            // carry just name, signature and actionId.
            return new XElement("skip-analysis",
                from s in skipAnalysisRules
                select new XElement("method",
                    new XAttribute("name", s.Name),
                    new XAttribute("signature", s.MethodSignature),
                    new XAttribute("restrictedToGet", s.RestrictedToGet),
                    new XAttribute("actionId", s.ActionId)));
        }

        private static XElement GetSkipViaScopeXml(IList<Rule> rules)
        {
            var skipViaScopeRules = from c in rules.OfType<SkipViaScopeRule>() select c;
            return new XElement("skip-via-scope", from s in skipViaScopeRules
                                                  select new XElement("method",
                                                      new XAttribute("name", s.Name),
                                                      new XAttribute("signature", s.MethodSignature),
                                                      new XAttribute("actionId", s.ActionId)));
        }

        private static XElement GetTriggersXml(IList<Rule> rules)
        {
            var triggerRules = from t in rules.OfType<TriggerRule>() select t;
            // Trigger rules sharing a Name become one rule element, with every member's XML placed
            // under its pattern element.
            var triggersGroup = from t in triggerRules group t by t.Name into g select g;
            return new XElement("rules",
                from g in triggersGroup
                select new
                {
                    // The stack blacklist comes from the first trigger in each group, and later
                    // members' blacklists are ignored.
                    g,
                    sb = (from t in g select t.StackBlacklist).FirstOrDefault()
                } into ruleSb
                select new XElement("rule",
                    new XAttribute("id", ruleSb.g.Key),
                    new XElement("pattern",
                        from xle in ruleSb.g select xle.ToXml()),
                    ruleSb.sb.ToXElement()));
        }

        /// <summary>
        /// Control, source, propagator, trigger and callback rules get no sections of their own
        /// here; along with any other non-skip rule, they appear as entries in the sensors section.
        /// </summary>
        public static string GetInstrumentationXml(List<Rule> sigRules, List<ProtectRule> raspRules)
        {
            var mappedRules = new XDocument(
                new XElement("instrumentation", 
                    GetSingleMethodSensorsXml(sigRules),
                    GetComponentsXml(sigRules),
                    GetTechnologiesXml(sigRules),
                    GetSkipAnalysisXml(sigRules),
                    GetSkipViaScopeXml(sigRules),
                    GetProtectXml(raspRules)));
            return mappedRules.ToString(SaveOptions.DisableFormatting);
        }

        private static XElement GetSingleMethodSensorsXml(List<Rule> rules)
        {
            // The "operation" attribute is withheld for propagators with None as their associated operation: a common
            // instrumentation XML element is emitted via GetCommonInstrumentationXml() and the "operation" attribute
            // is then added only if required.

            var providedSensors = new List<XElement>(rules.Count);

            foreach (var r in rules)
            {
                switch (r)
                {
                    // Skip rules are left out of sensors because GetSkipAnalysisXml and
                    // GetSkipViaScopeXml already emit them in their own sections.
                    case SkipAnalysisRule _:
                    case SkipViaScopeRule _:
                        continue;
                    default:
                        var commonInstrumentationXml = r.GetCommonInstrumentationXml();

                        if (r is PropagatorRule pr && pr.Operation != OperationType.None)
                        {
                            commonInstrumentationXml.Add(new XAttribute("operation", OperationHelper.GetOperationTypeAsString(pr.Operation)));
                        }

                        providedSensors.Add(commonInstrumentationXml);
                        break;
                }
            }

            // Sensors keep the input order of the rule list.
            return new XElement("sensors", providedSensors);
        }
    }
}
