/*
 * Turns policy XML text into rule objects. CreateSigRulesFromPolicy loads the document and passes
 * each optional section under the policy root to its own builder. Each builder appends enabled
 * rules to SigRules and records disabled signatures in DisabledSigs, or the ids of disabled
 * trigger rules in DisabledTriggers. The control, source, propagator and trigger-event builders
 * catch and log failures per entry, so the remaining entries still load. The other builders let
 * exceptions escape from the whole parse. CreateProtectRulesFromPolicy reads policy text on its
 * own path and returns hook rules from the rasp element.
 */
using DalteNo.Utilities;
using DalteNo.Policy.Protect;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Tech;
using DalteNo.Logs;

namespace DalteNo.Policy
{
    #region Parser
    [ExcludeFromCodeCoverage]
    public static class PolicyParser
    {
        /// <summary>
        /// The root must be a policy element, because rootNode is used without a null check. Every
        /// section is optional. The fixed call order sets the order of SigRules: control rules
        /// first, then sources, propagators, components, technologies, skip-analysis,
        /// skip-via-scope, triggers and callbacks.
        /// </summary>
        public static SigRulesPolicy CreateSigRulesFromPolicy(string policyXml)
        {
            SigRulesPolicy rulesPolicy = new SigRulesPolicy();
            using (XmlReader reader = XmlUtils.CreateSafeXmlReader(policyXml))
            {
                XmlDocument policyXmlDocument = new XmlDocument();
                policyXmlDocument.Load(reader);

                XmlNode rootNode = policyXmlDocument.SelectSingleNode("policy");

                XmlNode controlsNode = rootNode.SelectSingleNode("tag-lists");
                if (controlsNode != null)
                {
                    CreateControlRules(controlsNode, rulesPolicy);
                }

                XmlNode sourcesNode = rootNode.SelectSingleNode("sources");
                if (sourcesNode != null)
                {
                    CreateSourceRules(sourcesNode, rulesPolicy);
                }

                XmlNode propagatorsNode = rootNode.SelectSingleNode("propagators");
                if (propagatorsNode != null)
                {
                    CreatePropagatorRules(propagatorsNode, rulesPolicy);
                }

                XmlNode componentsNode = rootNode.SelectSingleNode("components");
                if (componentsNode != null)
                {
                    CreateComponentRules(componentsNode, rulesPolicy);
                }

                XmlNode techNode = rootNode.SelectSingleNode("technologies");
                if (techNode != null)
                {
                    CreateTechnologyRules(techNode, rulesPolicy);
                }

                XmlNode skipAnalysisNode = rootNode.SelectSingleNode("skip-analysis");
                if(skipAnalysisNode != null)
                {
                    CreateSkipAnalysisRules(skipAnalysisNode, rulesPolicy);
                }

                XmlNode skipViaScopeNode = rootNode.SelectSingleNode("skip-via-scope");
                if (skipViaScopeNode != null)
                {
                    CreateSkipViaScopeRules(skipViaScopeNode, rulesPolicy);
                }

                XmlNode rulesNode = rootNode.SelectSingleNode("rules");
                if (rulesNode != null)
                {
                    CreateTriggerRules(rulesNode, rulesPolicy);
                }

                XmlNode callbackNode = rootNode.SelectSingleNode("callbacks");
                if (callbackNode != null)
                {
                    CreateCallbackMethods(callbackNode, rulesPolicy);
                }
                return rulesPolicy;
            }
        }

        /// <summary>
        /// One tag-list node can produce several ControlRule objects. Enabled rules are added only
        /// when IsValid passes, and otherwise a warning is logged. Disabled rules only record their
        /// signature. An exception is logged with the tag-list XML and drops the rest of that
        /// tag-list, but later tag-lists are still processed.
        /// </summary>
        private static void CreateControlRules(XmlNode controlsNode, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode controlNode in controlsNode.SelectNodes("tag-list"))
            {
                try
                {
                    List<ControlRule> rules = ControlRule.CreateFromXml(controlNode);
                    foreach (ControlRule rule in rules)
                    {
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
                catch (System.Exception e)
                {
                    Logging.LogError("Error creating control rules. Error:{0} XML:{1}", e, controlNode.OuterXml);
                }
            }
        }

        /// <summary>
        /// Unlike control and propagator rules, source rules are added without an IsValid check. A
        /// failure on one method node is logged, and the loop moves on to the next node.
        /// </summary>
        private static void CreateSourceRules(XmlNode sourcesNode, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode sourceXmlNode in sourcesNode.SelectNodes("method"))
            {
                try
                {
                    // create rule
                    SourceRule sourceRule = SourceRule.CreateFromXml(sourceXmlNode);
                    if (sourceRule.Enabled)
                    {
                        // add it to the sources policy
                        rulesPolicy.SigRules.Add(sourceRule);
                    }
                    else
                    {
                        // keep track that this is a disabled method
                        rulesPolicy.DisabledSigs.Add(sourceRule.MethodSignature);
                    }
                }
                catch (System.Exception e)
                {
                    Logging.LogError("Error creating source rule. Error:{0} XML:{1}", e, sourceXmlNode.OuterXml);
                }
            }
        }

        /// <summary>
        /// There is no try here, so a missing name attribute or a failing details parse leaves the
        /// whole parse, and no sections after technologies are built.
        /// </summary>
        private static void CreateTechnologyRules(XmlNode techRuleNode, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode methodNode in techRuleNode.SelectNodes("method"))
            {
                TechnologyRule rule = TechnologyRule.CreateFromXml(methodNode);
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

        /// <summary>
        /// The signature is read before the enabled check, so even disabled entries need one, while
        /// the name is required only for enabled entries. restrictedToGet falls back to false and
        /// actionId to -1.
        /// </summary>
        private static void CreateSkipAnalysisRules(XmlNode skipAnalysisNode, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode methodNode in skipAnalysisNode.SelectNodes("method"))
            {
                string sig = methodNode.Attributes["signature"].Value;
                bool restricted = XmlUtils.GetBoolAttribute(methodNode, "restrictedToGet", false);

                if(!GetEnabledSetting(methodNode))
                {
                    rulesPolicy.DisabledSigs.Add(sig);
                    continue;
                }

                string name = methodNode.Attributes["name"].Value;
                int actionId = XmlUtils.GetIntAttribute(methodNode, "actionId", -1);
                SkipAnalysisRule skipAnalysisRule = new SkipAnalysisRule(name, sig, restricted, actionId);
                rulesPolicy.SigRules.Add(skipAnalysisRule);
            }
        }

        /// <summary>
        /// Follows the skip-analysis pattern without the restrictedToGet flag. A disabled entry
        /// needs only a signature.
        /// </summary>
        private static void CreateSkipViaScopeRules(XmlNode skipViaScopeNode, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode methodNode in skipViaScopeNode.SelectNodes("method"))
            {
                string sig = methodNode.Attributes["signature"].Value;

                if (!GetEnabledSetting(methodNode))
                {
                    rulesPolicy.DisabledSigs.Add(sig);
                    continue;
                }

                string name = methodNode.Attributes["name"].Value;
                int actionId = XmlUtils.GetIntAttribute(methodNode, "actionId", -1);
                SkipViaScopeRule skipViaScopeRule = new SkipViaScopeRule(name, sig, actionId);
                rulesPolicy.SigRules.Add(skipViaScopeRule);
            }
        }

        /// <summary>
        /// Database, LDAP and web-service methods are read in that order, each with the same
        /// enabled/disabled split. None of the loops is guarded, so the first bad node escapes from
        /// CreateSigRulesFromPolicy.
        /// </summary>
        private static void CreateComponentRules(XmlNode componentsNode, SigRulesPolicy rulesPolicy)
        {
            // The path selects method elements under every database child, so several database
            // groups are all read.
            foreach (XmlNode databaseNode in componentsNode.SelectNodes("database/method"))
            {
                ComponentDatabaseRule rule = ComponentDatabaseRule.CreateFromXml(databaseNode);
                if (rule.Enabled)
                {
                    rulesPolicy.SigRules.Add(rule);
                }
                else
                {
                    rulesPolicy.DisabledSigs.Add(rule.MethodSignature);
                }
            }
            foreach (XmlNode ldapNode in componentsNode.SelectNodes("ldap/method"))
            {
                Rule rule = ComponentLdapRule.CreateFromXml(ldapNode);
                if (rule.Enabled)
                {
                    rulesPolicy.SigRules.Add(rule);
                }
                else
                {
                    rulesPolicy.DisabledSigs.Add(rule.MethodSignature);
                }
            }
            foreach (XmlNode wsNode in componentsNode.SelectNodes("ws/method"))
            {
                Rule rule = ComponentWsRule.CreateFromXml(wsNode);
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

        /// <summary>
        /// Enabled propagators are added only when IsValid passes, and the warning then logs the
        /// full entry. A disabled propagator records its signature without being validated.
        /// </summary>
        private static void CreatePropagatorRules(XmlNode propagators, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode propNode in propagators.SelectNodes("method"))
            {
                try
                {
                    PropagatorRule propRule = PropagatorRule.CreateFromXml(propNode);
                    if (propRule.Enabled)
                    {
                        if (propRule.IsValid())
                        {
                            rulesPolicy.SigRules.Add(propRule);
                        }
                        else
                        {
                            Logging.LogWarning(
                                "Invalid propagator rule specified by policy for sig:{0}. Rule was not added. Fully policy entry:{1}",
                                propRule.MethodSignature,
                                propNode.OuterXml
                                );
                        }
                    }
                    else
                    {
                        rulesPolicy.DisabledSigs.Add(propRule.MethodSignature);
                    }
                }
                catch (System.Exception e)
                {
                    Logging.LogError("Error creating propagator rule. Error:{0} XML:{1}", e, propNode.OuterXml);
                }
            }
        }

        /// <summary>
        /// Methods sit one level deeper, under callback-methods. When that child is absent, the
        /// null-conditional leaves the node list null and nothing is added.
        /// </summary>
        private static void CreateCallbackMethods(XmlNode callbacksNode, SigRulesPolicy rulesPolicy)
        {
            XmlNodeList callbackMethodNodes = callbacksNode.SelectSingleNode("callback-methods")?.SelectNodes("method");
            if(callbackMethodNodes == null)
            {
                return;
            }
            
            foreach(XmlNode methodNode in callbackMethodNodes)
            {
                string sig = methodNode.Attributes?["signature"]?.Value;
                if(sig == null)
                {
                    // cannot track without signature, don't add
                    continue;
                }

                if (!GetEnabledSetting(methodNode))
                {
                    rulesPolicy.DisabledSigs.Add(sig);
                    continue;
                }

                // The signature was checked above, but CallbackMethodRule.CreateFromXml reads the
                // node itself, and any exception it throws is not caught here.
                CallbackMethodRule callbackMethodRule = CallbackMethodRule.CreateFromXml(methodNode);
                rulesPolicy.SigRules.Add(callbackMethodRule);
            }
        }

        /// <summary>
        /// A disabled rule records its id in DisabledTriggers and skips all of its events. An
        /// enabled rule with no pattern child adds nothing. Each event under the pattern becomes
        /// its own TriggerRule that carries the rule id.
        /// </summary>
        private static void CreateTriggerRules(XmlNode triggers, SigRulesPolicy rulesPolicy)
        {
            foreach (XmlNode ruleNode in triggers.SelectNodes("rule"))
            {
                // Every rule element must carry an id, because it is read before the enabled check
                // and a missing one throws out of the parse.
                string id = ruleNode.Attributes["id"].Value;

                if(!GetEnabledSetting(ruleNode))
                {
                    rulesPolicy.DisabledTriggers.Add(id);
                    continue;
                }

                XmlNode patternNode = ruleNode.SelectSingleNode("pattern");

                if (patternNode != null)
                {
                    // The blacklist is read from the rule node, not from the pattern, and is built
                    // once per rule, so all of that rule's events share one instance.
                    StackBlacklist stackBlacklist = StackBlacklist.CreateFromXml(ruleNode);
                    foreach (XmlNode eventNode in patternNode.SelectNodes("event"))
                    {
                        try
                        {
                            // The event flag defaults to true and uses GetBoolAttribute rather
                            // than GetEnabledSetting. A disabled event is still built so that its
                            // signature can go into DisabledSigs, and an error on one event leaves
                            // its sibling events unaffected.
                            bool enabled = XmlUtils.GetBoolAttribute(eventNode, "enabled", true);
                            TriggerRule trigger = TriggerRule.CreateFromXml(id, stackBlacklist, enabled, eventNode);
                            if(enabled)
                            {
                                rulesPolicy.SigRules.Add(trigger);
                            }
                            else
                            {
                                // keep track that this is a disabled trigger
                                rulesPolicy.DisabledSigs.Add(trigger.MethodSignature);
                            }
                        }
                        catch(System.Exception e)
                        {
                            Logging.LogError("Error creating trigger rule. Error:{0} XML:{1}", e, eventNode.OuterXml);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// //rasp finds the first rasp element anywhere in the document, and an empty list is
        /// returned when there is none. Each hook-methods/m entry needs a non-empty name and
        /// signature, and an entry without them is skipped silently.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public static List<ProtectRule> CreateProtectRulesFromPolicy(string policyXml)
        {
            List<ProtectRule> protectRules = new List<ProtectRule>();
            using (XmlReader reader = XmlUtils.CreateSafeXmlReader(policyXml))
            {
                XmlDocument policyXmlDocument = new XmlDocument();
                policyXmlDocument.Load(reader);

                XmlNode raspNode = policyXmlDocument.SelectSingleNode("//rasp");

                if(raspNode == null)
                {
                    return protectRules;
                }

                foreach (XmlNode protectNode in raspNode.SelectNodes("hook-methods/m"))
                {
                    var name = protectNode.Attributes["name"]?.Value;
                    var sig = protectNode.Attributes["signature"]?.Value;
                    if(!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(sig))
                    {
                        // hookUnderAssess defaults to true and hookAfter to false. Source becomes
                        // a DataPointer only when that attribute is present.
                        ProtectRule protectRule = new ProtectRule(name, sig, true, false, null, false);
                        protectRule.AddProtectHookUnderAssess = XmlUtils.GetBoolAttribute(protectNode, "hookUnderAssess", true);
                        protectRule.HookAfter = XmlUtils.GetBoolAttribute(protectNode, "hookAfter", false);

                        var source = protectNode.Attributes["source"];
                        if (source != null)
                        {
                            protectRule.Source = DataPointer.Create("source", source.Value);
                        }
                        protectRules.Add(protectRule);
                    }
                }
            }
            return protectRules;
        }

        /// <summary>
        /// Returns true when the enabled attribute is absent. bool.TryParse ignores letter case and
        /// surrounding whitespace, and any other text, such as "yes" or "1", sets enabled to false,
        /// so that entry counts as disabled.
        /// </summary>
        private static bool GetEnabledSetting(XmlNode node)
        {
            // default to true
            bool enabled = true;
            XmlAttribute enabledAttrib = node.Attributes["enabled"];
            if (enabledAttrib != null)
            {
                bool.TryParse(enabledAttrib.Value, out enabled);
                {
                    return enabled;
                }
            }
            return enabled;
        }
    }
    #endregion Parser
}
