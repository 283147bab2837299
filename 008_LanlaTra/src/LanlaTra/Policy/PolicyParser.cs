/*
 * Turns a policy XML string into a SigRulesPolicy. It loads the string into an XmlDocument, finds
 * the root policy element and passes each known child section to a builder. Each builder converts
 * the section's entries into Rule objects and adds them to the shared SigRules collection. The
 * builders run in a fixed order (tag-lists, sources, propagators, components, technologies,
 * skip-analysis, skip-via-scope, rules, callbacks), so rules are added in that order whatever
 * order the sections have in the XML. Absent sections are skipped. Some builders log a failing
 * entry and go on to the next, while the others let the exception leave Parse.
 */
using System;
using System.Xml;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Policy.Tech;
using NLog;

namespace LanlaTra.Policy
{
    public class PolicyParser : IPolicyParser
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("PolicyParser");

        /// <summary>
        /// Instance entry point for IPolicyParser callers; it keeps no state and forwards to the
        /// static builder.
        /// </summary>
        public SigRulesPolicy Parse(string policyXml)
        {
            return CreateSigRulesFromPolicy(policyXml);
        }

        public static SigRulesPolicy CreateSigRulesFromPolicy(string policyXml)
        {
            var rulesPolicy = new SigRulesPolicy();

            using (var reader = XmlUtils.CreateSafeXmlReader(policyXml))
            {
                var doc = new XmlDocument();
                doc.Load(reader);
                // Selects a root element named policy; with any other root name, policy is null
                // and the next SelectSingleNode call throws, uncaught here.
                var policy = doc.SelectSingleNode("policy");

                // Only the first element with each section name is read; later duplicates are
                // ignored.
                var controlsNode = policy.SelectSingleNode("tag-lists");
                if (controlsNode != null)
                    CreateControlRules(controlsNode, rulesPolicy);

                var sourcesNode = policy.SelectSingleNode("sources");
                if (sourcesNode != null)
                    CreateSourceRules(sourcesNode, rulesPolicy);

                var propagatorsNode = policy.SelectSingleNode("propagators");
                if (propagatorsNode != null)
                    CreatePropagatorRules(propagatorsNode, rulesPolicy);

                var componentsNode = policy.SelectSingleNode("components");
                if (componentsNode != null)
                    CreateComponentRules(componentsNode, rulesPolicy);

                var techRulesNode = policy.SelectSingleNode("technologies");
                if (techRulesNode != null)
                    CreateTechnologyRules(techRulesNode, rulesPolicy);

                var skipAnalysisNode = policy.SelectSingleNode("skip-analysis");
                if (skipAnalysisNode != null)
                    CreateSkipAnalysisRules(skipAnalysisNode, rulesPolicy);

                var skipViaScopeNode = policy.SelectSingleNode("skip-via-scope");
                if (skipViaScopeNode != null)
                    CreateSkipViaScopeRules(skipViaScopeNode, rulesPolicy);

                var rule = policy.SelectSingleNode("rules");
                if (rule != null)
                    CreateTriggerRules(rule, rulesPolicy);

                if (policy.SelectSingleNode("callbacks") is XmlNode callbacksNode)
                    CreateCallbackMethods(callbacksNode, rulesPolicy);
            }

            return rulesPolicy;
        }

        /// <summary>
        /// One tag-list can yield several rules. Invalid ones are logged by signature and dropped
        /// while their siblings are still added. An exception abandons only the current tag-list,
        /// keeping rules already added.
        /// </summary>
        private static void CreateControlRules(XmlNode controlsNode, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode controlNode in controlsNode.SelectNodes("tag-list"))
            {
                try
                {
                    foreach (var rule in ControlRule.CreateFromXml(controlNode))
                        if (rule.IsValid())
                            rulesPolicy.SigRules.Add(rule);
                        else
                            Logger.Warn("Invalid control rule specified by policy for sig:{0}. Rule was not added.", rule.MethodSignature);
                }
                catch (Exception ex)
                {
                    var msg = "Error creating control rules. XML: " + controlNode.OuterXml;
                    Logger.Error(ex, msg);
                }
            }
        }

        /// <summary>
        /// Source rules are added without an IsValid check, and a failing method element is logged
        /// and skipped so the rest still load.
        /// </summary>
        private static void CreateSourceRules(XmlNode sourcesNode, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode sourceNode in sourcesNode.SelectNodes("method"))
            {
                try
                {
                    var rule = SourceRule.CreateFromXml(sourceNode);
                    rulesPolicy.SigRules.Add(rule);
                }
                catch (Exception ex)
                {
                    var error = string.Format("Error creating source rule. Error:{0} XML:{1}", 0, sourceNode.OuterXml);
                    Logger.Error(ex, error);
                }
            }
        }

        /// <summary>
        /// This builder and the two skip builders below have no try/catch, so an exception from a
        /// CreateFromXml call leaves Parse and no later sections are read.
        /// </summary>
        private static void CreateTechnologyRules(XmlNode techRuleNode, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode techNode in techRuleNode.SelectNodes("method"))
            {
                var rule = TechnologyRule.CreateFromXml(techNode);
                rulesPolicy.SigRules.Add(rule);
            }
        }

        private static void CreateSkipAnalysisRules(XmlNode skipAnalysisNode, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode node in skipAnalysisNode.SelectNodes("method"))
            {
                var rule = SkipAnalysisRule.CreateFromXml(node);
                rulesPolicy.SigRules.Add(rule);
            }
        }

        private static void CreateSkipViaScopeRules(XmlNode skipViaScopeNode, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode node in skipViaScopeNode.SelectNodes("method"))
            {
                var rule = SkipViaScopeRule.CreateFromXml(node);
                rulesPolicy.SigRules.Add(rule);
            }
        }

        /// <summary>
        /// Each component kind sits under its own child element, such as
        /// components/database/method, and maps to its own rule type. Database rules are added
        /// first, then ldap, then ws.
        /// </summary>
        private static void CreateComponentRules(XmlNode componentsNode, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode node in componentsNode.SelectNodes("database/method"))
            {
                Rule rule = ComponentDatabaseRule.CreateFromXml(node);
                rulesPolicy.SigRules.Add(rule);
            }

            foreach (XmlNode node in componentsNode.SelectNodes("ldap/method"))
            {
                Rule rule = ComponentLdapRule.CreateFromXml(node);
                rulesPolicy.SigRules.Add(rule);
            }

            foreach (XmlNode node in componentsNode.SelectNodes("ws/method"))
            {
                Rule rule = ComponentWsRule.CreateFromXml(node);
                rulesPolicy.SigRules.Add(rule);
            }
        }

        /// <summary>
        /// Works like the control builder, but each method element yields one rule, and the warning
        /// includes the whole entry XML besides the signature.
        /// </summary>
        private static void CreatePropagatorRules(XmlNode propagators, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode propagatorNode in propagators.SelectNodes("method"))
            {
                try
                {
                    var rule = PropagatorRule.CreateFromXml(propagatorNode);

                    if (rule.IsValid())
                    {
                        rulesPolicy.SigRules.Add(rule);
                    }
                    else
                    {
                        Logger.Warn("Invalid propagator rule specified by policy for sig:{0}. Rule was not added. Fully policy entry:{1}", rule.MethodSignature, propagatorNode.OuterXml);
                    }
                }
                catch (Exception ex)
                {
                    var msg = "Error creating propagator rule. XML:" + propagatorNode.OuterXml;
                    Logger.Error(ex, msg);
                }
            }
        }

        /// <summary>
        /// If callback-methods is missing, the null-conditional leaves callbackMethods null and
        /// nothing is added. Method elements without a signature attribute are skipped silently.
        /// </summary>
        private static void CreateCallbackMethods(XmlNode callbacksNode, SigRulesPolicy rulesPolicy)
        {
            var methodsNode = callbacksNode.SelectSingleNode("callback-methods");
            var callbackMethods = methodsNode?.SelectNodes("method");
            if (callbackMethods == null)
                return;

            foreach (XmlNode node in callbackMethods)
            {
                var signature = node.Attributes?["signature"]?.Value;
                if (signature != null)
                {
                    var rule = CallbackMethodRule.CreateFromXml(node);
                    rulesPolicy.SigRules.Add(rule);
                }
            }
        }

        /// <summary>
        /// A rule element with a pattern yields one TriggerRule per event child, and those rules
        /// share the id and one StackDenylist; three events give three TriggerRules. A rule element
        /// without a pattern adds nothing.
        /// </summary>
        private static void CreateTriggerRules(XmlNode triggers, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode node in triggers.SelectNodes("rule"))
            {
                // This read sits outside the try, so a rule element lacking an id attribute throws
                // out of Parse instead of being logged.
                var id = node.Attributes["id"].Value;
                var pattern = node.SelectSingleNode("pattern");
                if (pattern == null)
                {
                    continue;
                }

                // Built once per rule element, before the event loop, so all its events share it;
                // with no entries it is empty and matches nothing.
                var blacklist = StackDenylist.CreateFromXml(node);

                foreach (XmlNode eventNode in pattern.SelectNodes("event"))
                {
                    try
                    {
                        var rule = TriggerRule.CreateFromXml(id, blacklist, eventNode);
                        rulesPolicy.SigRules.Add(rule);
                    }
                    catch (Exception ex)
                    {
                        var msg = "Error creating trigger rule. XML:" + eventNode.OuterXml;
                        Logger.Error(ex, msg);
                    }
                }
            }
        }
    }
}
