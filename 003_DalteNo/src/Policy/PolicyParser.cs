/*
 * Turns policy XML text back into rule objects. CreateSigRulesFromPolicy loads the document, looks
 * up each known section under the policy root by name, and passes it to a section-specific Create
 * method that appends to one shared SigRulesPolicy. Enabled rules go to SigRules. Disabled ones
 * record only their signature in DisabledSigs, or their id in DisabledTriggers for whole trigger
 * rules. CreateProtectRulesFromPolicy separately reads rasp hook methods into a ProtectRule list.
 * Some section methods catch and log per-node failures; the others let exceptions reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Protect;
using DalteNo.Policy.Tech;
using DalteNo.Utilities;

namespace DalteNo.Policy
{
    /// <summary>
    /// Creates rules from policy
    /// </summary>
    public static class PolicyParser
    {
        /// <summary>
        /// The root element must be named policy; otherwise policyNode is null and the first
        /// SelectSingleNode on it throws. Sections are read in a fixed order, so SigRules holds
        /// rules grouped in that section order, and in document order within each section.
        /// </summary>
        public static SigRulesPolicy CreateSigRulesFromPolicy(string policyXml)
        {
            var rulesPolicy = new SigRulesPolicy();

            // use xmlreader instead of linq to avoid interop version conflicts
            using (XmlReader reader = XmlUtils.CreateSafeXmlReader(policyXml))
            {
                // Parsing follows the settings of the reader that XmlUtils creates. The loaded
                // document keeps its own node tree, so the reader can be disposed at the end of
                // the using block.
                var doc = new XmlDocument();
                doc.Load(reader);

                var policyNode = doc.SelectSingleNode("policy");
                var controlsNode = policyNode.SelectSingleNode("tag-lists");
                if (controlsNode != null)
                {
                    CreateControlRules(controlsNode, rulesPolicy);
                }

                var sourcesNode = policyNode.SelectSingleNode("sources");
                if (sourcesNode != null)
                {
                    CreateSourceRules(sourcesNode, rulesPolicy);
                }

                var propagatorNode = policyNode.SelectSingleNode("propagators");
                if (propagatorNode != null)
                {
                    CreatePropagatorRules(propagatorNode, rulesPolicy);
                }

                var componentsNode = policyNode.SelectSingleNode("components");
                if (componentsNode != null)
                {
                    CreateComponentRules(componentsNode, rulesPolicy);
                }

                var technologiesNode = policyNode.SelectSingleNode("technologies");
                if (technologiesNode != null)
                {
                    CreateTechnologyRules(technologiesNode, rulesPolicy);
                }

                var skipNode = policyNode.SelectSingleNode("skip-analysis");
                if (skipNode != null)
                {
                    CreateSkipAnalysisRules(skipNode, rulesPolicy);
                }

                var skipViaScopeNode = policyNode.SelectSingleNode("skip-via-scope");
                if (skipViaScopeNode != null)
                {
                    CreateSkipViaScopeRules(skipViaScopeNode, rulesPolicy);
                }

                var triggerNode = policyNode.SelectSingleNode("rules");
                if (triggerNode != null)
                {
                    CreateTriggerRules(triggerNode, rulesPolicy);
                }

                var callbackNode = policyNode.SelectSingleNode("callbacks");
                if (callbackNode != null)
                {
                    CreateCallbackMethods(callbackNode, rulesPolicy);
                }
            }

            return rulesPolicy;
        }
        

        private static void CreateControlRules(XmlNode controlsNode, SigRulesPolicy rulesPolicy)
        {
            var controlNodes = controlsNode.SelectNodes("tag-list");

            foreach (XmlNode controlNode in controlNodes)
            {
                // The try covers a whole tag-list. If ControlRule.CreateFromXml throws, the error
                // is logged with the node's XML and the loop moves to the next tag-list.
                try
                {
                    var ctlRules = ControlRule.CreateFromXml(controlNode);

                    foreach (var rule in ctlRules)
                    {
                        // Disabled rules are recorded only by signature. Invalid enabled rules are
                        // logged and dropped without being added to DisabledSigs.
                        if (rule.Enabled)
                        {
                            if (rule.IsValid())
                            {
                                rulesPolicy.SigRules.Add(rule);
                            }
                            else
                            {
                                Logging.LogWarning("Invalid control rule specified by policy for sig:{0}. Rule was not added.", rule.MethodSignature);
                            }
                        }
                        else
                        {
                            rulesPolicy.DisabledSigs.Add(rule.MethodSignature);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogError("Error creating control rules. Error:{0} XML:{1}", ex, controlNode.OuterXml);
                }
            }
        }

        private static void CreateSourceRules(XmlNode sourcesNode, SigRulesPolicy rulesPolicy)
        {
            var sourceNodes = sourcesNode.SelectNodes("method");
            foreach (XmlNode sourceNode in sourceNodes)
            {
                try
                {
                    // Unlike control and propagator rules, source rules are added without an
                    // IsValid check.
                    var rule = SourceRule.CreateFromXml(sourceNode);

                    if (rule.Enabled)
                    {
                        rulesPolicy.SigRules.Add(rule);
                    }
                    else
                    {
                        rulesPolicy.DisabledSigs.Add(rule.MethodSignature);
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogError("Error creating source rule. Error:{0} XML:{1}", ex, sourceNode.OuterXml);
                }
            }
        }

        private static void CreateTechnologyRules(XmlNode techRuleNode, SigRulesPolicy rulesPolicy)
        {
            var techNodes = techRuleNode.SelectNodes("method");
            foreach (XmlNode techNode in techNodes)
            {
                // There is no try here. An exception from TechnologyRule.CreateFromXml leaves both
                // this method and CreateSigRulesFromPolicy, so the sections after it are not read.
                var rule = TechnologyRule.CreateFromXml(techNode);
                if (rule.Enabled)
                {
                    rulesPolicy.SigRules.Add(rule);
                }
                else
                {
                    rulesPolicy.DisabledSigs.Add(rule.MethodSignature);
                }
            }
        }

        private static void CreateSkipAnalysisRules(XmlNode skipAnalysisNode, SigRulesPolicy rulesPolicy)
        {
            var skipNodes = skipAnalysisNode.SelectNodes("method");
            foreach (XmlNode skipNode in skipNodes)
            {
                // The signature attribute is required: when it is missing, the Attributes indexer
                // returns null and reading Value throws, which ends the parse. It is read first
                // because a disabled entry needs nothing else.
                var sig = skipNode.Attributes["signature"].Value;
                var restrictedToGet = XmlUtils.GetBoolAttribute(skipNode, "restrictedToGet", false);
                

                var enabled = GetEnabledSetting(skipNode);

                if (!enabled)
                {
                    rulesPolicy.DisabledSigs.Add(sig);
                }
                else
                {
                    var fullName = skipNode.Attributes["name"].Value;
                    // A missing actionId becomes -1. For example, an entry with name X, signature
                    // S and no other attributes gives SkipAnalysisRule(X, S, false, -1).
                    int actionId = XmlUtils.GetIntAttribute(skipNode, "actionId", -1);
                    SkipAnalysisRule skipRule = new SkipAnalysisRule(fullName, sig, restrictedToGet, actionId);
                    rulesPolicy.SigRules.Add(skipRule);
                }
            }
        }

        private static void CreateSkipViaScopeRules(XmlNode skipViaScopeNode, SigRulesPolicy rulesPolicy)
        {
            var skipNodes = skipViaScopeNode.SelectNodes("method");
            foreach (XmlNode skipNode in skipNodes)
            {
                var sig = skipNode.Attributes["signature"].Value;
                
                var enabled = GetEnabledSetting(skipNode);

                if (!enabled)
                {
                    rulesPolicy.DisabledSigs.Add(sig);
                }
                else
                {
                    var name = skipNode.Attributes["name"].Value;
                    int actionId = XmlUtils.GetIntAttribute(skipNode, "actionId", -1);
                    SkipViaScopeRule skipRule = new SkipViaScopeRule(name, sig, actionId);
                    rulesPolicy.SigRules.Add(skipRule);
                }
            }
        }

        private static void CreateComponentRules(XmlNode componentsNode, SigRulesPolicy rulesPolicy)
        {
            // Each XPath selects method elements under one component group. All three groups are
            // read the same way, and none of the loops catches exceptions.
            var componentDbNodes = componentsNode.SelectNodes("database/method");
            foreach (XmlNode compNode in componentDbNodes)
            {
                var rule = ComponentDatabaseRule.CreateFromXml(compNode);
                if (rule.Enabled)
                {
                    rulesPolicy.SigRules.Add(rule);
                }
                else
                {
                    rulesPolicy.DisabledSigs.Add(rule.MethodSignature);
                }
            }

            var componentLdapNodes = componentsNode.SelectNodes("ldap/method");
            foreach (XmlNode compNode in componentLdapNodes)
            {
                var rule = ComponentLdapRule.CreateFromXml(compNode);
                if (rule.Enabled)
                {
                    rulesPolicy.SigRules.Add(rule);
                }
                else
                {
                    rulesPolicy.DisabledSigs.Add(rule.MethodSignature);
                }
            }

            var componentWsNodes = componentsNode.SelectNodes("ws/method");
            foreach (XmlNode compNode in componentWsNodes)
            {
                var rule = ComponentWsRule.CreateFromXml(compNode);
                if (rule.Enabled)
                {
                    rulesPolicy.SigRules.Add(rule);
                }
                else
                {
                    rulesPolicy.DisabledSigs.Add(rule.MethodSignature);
                }
            }
        }

        private static void CreatePropagatorRules(XmlNode propagators, SigRulesPolicy rulesPolicy)
        {
            var propagatorNodes = propagators.SelectNodes("method");
            foreach (XmlNode propagatorNode in propagatorNodes)
            {
                try
                {
                    // Invalid enabled propagators are logged with the full node XML and dropped. A
                    // parse failure is logged per method node, so other propagators are still
                    // read.
                    var rule = PropagatorRule.CreateFromXml(propagatorNode);
                    if (rule.Enabled)
                    {
                        if (rule.IsValid())
                        {
                            rulesPolicy.SigRules.Add(rule);
                        }
                        else
                        {
                            Logging.LogWarning("Invalid propagator rule specified by policy for sig:{0}. Rule was not added. Fully policy entry:{1}", rule.MethodSignature, propagatorNode.OuterXml);
                        }
                    }
                    else
                    {
                        rulesPolicy.DisabledSigs.Add(rule.MethodSignature);
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogError("Error creating propagator rule. Error:{0} XML:{1}", ex, propagatorNode.OuterXml);
                }
            }
        }

        private static void CreateCallbackMethods(XmlNode callbacksNode, SigRulesPolicy rulesPolicy)
        {
            // The null-conditional lookups turn a callbacks section without callback-methods, or a
            // method without a signature, into a silent skip instead of an exception.
            XmlNodeList methods = callbacksNode.SelectSingleNode("callback-methods")?.SelectNodes("method");

            if (methods == null)
            {
                return;
            }

            foreach (XmlNode method in methods)
            {
                var sig = method.Attributes?["signature"]?.Value;

                if (sig != null)
                {
                    var enabled = GetEnabledSetting(method);

                    if (!enabled)
                    {
                        rulesPolicy.DisabledSigs.Add(sig);
                    }
                    else
                    {
                        // CreateFromXml runs only for enabled entries. It sits outside any try, so
                        // its exceptions reach the caller.
                        var rule = CallbackMethodRule.CreateFromXml(method);
                        rulesPolicy.SigRules.Add(rule);
                    }
                }
            }
        }

        private static void CreateTriggerRules(XmlNode triggers, SigRulesPolicy rulesPolicy)
        {
            var ruleNodes = triggers.SelectNodes("rule");

            foreach (XmlNode ruleNode in ruleNodes)
            {
                // Every rule element needs an id, and a missing one throws. A disabled rule
                // records only that id in DisabledTriggers and none of its events.
                var triggerId = ruleNode.Attributes["id"].Value;

                var enabled = GetEnabledSetting(ruleNode);

                if (!enabled)
                {
                    rulesPolicy.DisabledTriggers.Add(triggerId);
                }
                else
                {
                    // An enabled rule without a pattern child adds nothing.
                    var patterNode = ruleNode.SelectSingleNode("pattern");

                    if (patterNode != null)
                    {
                        // One StackBlacklist is built from the rule element and passed to the
                        // TriggerRule of every event in it, so all of that rule's events share it.
                        var sbNode = StackBlacklist.CreateFromXml(ruleNode);

                        var eventNodes = patterNode.SelectNodes("event");

                        foreach (XmlNode eventNode in eventNodes)
                        {
                            try
                            {
                                // The event-level enabled flag defaults to true and is read with
                                // GetBoolAttribute, not with GetEnabledSetting.
                                var eventEnabled = XmlUtils.GetBoolAttribute(eventNode, "enabled", true);

                                // The rule is built even for a disabled event, because its
                                // MethodSignature is what goes into DisabledSigs. Each event has
                                // its own try, so one failing event does not drop the others.
                                var rule = TriggerRule.CreateFromXml(triggerId, sbNode, eventEnabled, eventNode);

                                if (eventEnabled)
                                {
                                    rulesPolicy.SigRules.Add(rule);
                                }
                                else
                                {
                                    rulesPolicy.DisabledSigs.Add(rule.MethodSignature);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logging.LogError("Error creating trigger rule. Error:{0} XML:{1}", ex, eventNode.OuterXml);
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Configure rasp rule policy
        /// </summary>
        public static List<ProtectRule> CreateProtectRulesFromPolicy(string policyXml)
        {
            List<ProtectRule> protectRules = new List<ProtectRule>();
            // use xmlreader instead of linq to avoid interop version conflicts
            using (XmlReader reader = XmlUtils.CreateSafeXmlReader(policyXml))
            {
                var doc = new XmlDocument();
                doc.Load(reader);
                // The // path finds rasp at any depth, so this works on both the policy and the
                // instrumentation text that PolicyGenerator produces. When there is no rasp
                // element, the empty list is returned.
                var raspNode = doc.SelectSingleNode("//rasp");
                if (raspNode == null)
                {
                    return protectRules;
                }
                var rules = raspNode.SelectNodes("hook-methods/m");
                foreach (XmlNode rule in rules)
                {
                    var name = rule.Attributes["name"] != null ? rule.Attributes["name"].Value : null;
                    var signature = rule.Attributes["signature"] != null ? rule.Attributes["signature"].Value : null;
                    // Entries without a non-empty name and signature are skipped without any log
                    // message.
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(signature))
                    {
                        ProtectRule r = new ProtectRule(name, signature, true);
                        // Defaults match what ProtectRule is built with on output:
                        // hookUnderAssess true, hookAfter false.
                        r.AddProtectHookUnderAssess = XmlUtils.GetBoolAttribute(rule, "hookUnderAssess", true);
                        r.HookAfter = XmlUtils.GetBoolAttribute(rule, "hookAfter", false);
                        var sourceAttribute = rule.Attributes["source"];
                        // source is optional; when it is absent, Source is left as the constructor
                        // set it.
                        if (sourceAttribute != null)
                        {
                            r.Source = DataPointer.Create("source", sourceAttribute.Value);
                        }
                        protectRules.Add(r);
                    }
                }
            }
            return protectRules;
        }
        /// <summary>
        /// A missing enabled attribute means true. A present value goes through bool.TryParse,
        /// which ignores case and surrounding whitespace. An unparseable value such as yes or 1
        /// yields false, because TryParse writes false to its out argument on failure.
        /// </summary>
        private static bool GetEnabledSetting(XmlNode node)
        {
            var enabled = true;
            var enabledAttr = node.Attributes["enabled"];
            if (enabledAttr != null)
            {
                bool.TryParse(enabledAttr.Value, out enabled);
                return enabled;
            }
            return enabled;
        }
    }
}
