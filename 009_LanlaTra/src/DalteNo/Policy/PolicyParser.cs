/*
 * Turns a policy XML string into rule objects. CreateSigRulesFromPolicy walks the known sections
 * under the policy root and fills one SigRulesPolicy, while CreateProtectRulesFromPolicy
 * separately reads hook-methods entries under a rasp element into ProtectRule objects. Each
 * private _createAndAdd helper handles one section the same way: it builds a rule per entry, adds
 * enabled rules to SigRules and records the signature of disabled ones in DisabledSigs. Some
 * helpers catch and log errors per entry, while others let an exception escape and end the whole
 * parse.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Protect;
using DalteNo.Policy.Tech;
using DalteNo.Utilities;

namespace DalteNo.Policy
{
    public static class PolicyParser
    {
        /// <summary>
        /// Loads the string through XmlUtils.CreateSafeXmlReader and handles the sections in a
        /// fixed order, which is also the order in which rules appear in SigRules. A missing
        /// section is skipped, so an empty policy element yields an empty SigRulesPolicy.
        /// </summary>
        public static SigRulesPolicy CreateSigRulesFromPolicy(string policyXml)
        {
            SigRulesPolicy sigPolicy = new SigRulesPolicy();

            using (XmlReader reader = XmlUtils.CreateSafeXmlReader(policyXml))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);

                // On an XmlDocument this matches only a root element named policy; with any other
                // root, xmlPolicy is null and the next line throws NullReferenceException.
                XmlNode xmlPolicy = doc.SelectSingleNode("policy");

                XmlNode xmlTagLists = xmlPolicy.SelectSingleNode("tag-lists");
                if (xmlTagLists != null)
                {
                    _createAndAddControlRules(xmlTagLists, sigPolicy);
                }

                XmlNode xmlSources = xmlPolicy.SelectSingleNode("sources");
                if (xmlSources != null)
                {
                    _createAndAddSourceRules(xmlSources, sigPolicy);
                }

                XmlNode xmlPropagators = xmlPolicy.SelectSingleNode("propagators");
                if (xmlPropagators != null)
                {
                    _createAndAddPropagatorRules(xmlPropagators, sigPolicy);
                }

                XmlNode xmlComponents = xmlPolicy.SelectSingleNode("components");
                if (xmlComponents != null)
                {
                    _createAndAddComponentRules(xmlComponents, sigPolicy);
                }

                XmlNode xmlTech = xmlPolicy.SelectSingleNode("technologies");
                if (xmlTech != null)
                {
                    _createAndAddTechRules(xmlTech, sigPolicy);
                }

                XmlNode xmlSkipAnalysis = xmlPolicy.SelectSingleNode("skip-analysis");
                if (xmlSkipAnalysis != null)
                {
                    _createAndAddSkipAnalysisRules(xmlSkipAnalysis, sigPolicy);
                }

                XmlNode xmlSkipViaScope = xmlPolicy.SelectSingleNode("skip-via-scope");
                if (xmlSkipViaScope != null)
                {
                    _createAndAddSkipViaScopeRules(xmlSkipViaScope, sigPolicy);
                }

                XmlNode xmlTriggers = xmlPolicy.SelectSingleNode("rules");
                if (xmlTriggers != null)
                {
                    _createAndAddTriggerRules(xmlTriggers, sigPolicy);
                }

                XmlNode xmlDiagCallbacks = xmlPolicy.SelectSingleNode("callbacks");
                if (xmlDiagCallbacks != null)
                {
                    _createAndAddCallbackMethodDiagRules(xmlDiagCallbacks, sigPolicy);
                }
            }

            return sigPolicy;
        }

        /// <summary>
        /// Each tag-list can produce several control rules. Enabled rules that fail IsValid are
        /// logged and dropped without being recorded as disabled. An exception inside a tag-list is
        /// logged and skips that tag-list's remaining rules, but later tag-lists still load.
        /// </summary>
        static void _createAndAddControlRules(XmlNode xmlTagLists, SigRulesPolicy sigPolicy)
        {
            foreach (XmlNode taglist in xmlTagLists.SelectNodes("tag-list"))
            {
                try
                {
                    foreach (var control in ControlRule.CreateFromXml(taglist))
                    {
                        if (control.Enabled)
                        {
                            if (control.IsValid())
                            {
                                sigPolicy.SigRules.Add(control);
                            }
                            else
                            {
                                Logging.LogWarning("Invalid control rule specified by policy for sig:{0}. Rule was not added.", control.MethodSignature);
                            }
                        }
                        else
                        {
                            sigPolicy.DisabledSigs.Add(control.MethodSignature);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logging.LogError("Error creating control rules. Error:{0} XML:{1}", e, taglist.OuterXml);
                }
            }
        }

        /// <summary>
        /// A failure in one method entry is logged with its XML and does not stop the other
        /// entries.
        /// </summary>
        static void _createAndAddSourceRules(XmlNode xmlSources, SigRulesPolicy sigPolicy)
        {
            foreach (XmlNode xmlMethod in xmlSources.SelectNodes("method"))
            {
                try
                {
                    SourceRule rule = SourceRule.CreateFromXml(xmlMethod);

                    if (rule.Enabled)
                        sigPolicy.SigRules.Add(rule);
                    else
                        sigPolicy.DisabledSigs.Add(rule.MethodSignature);
                }
                catch (Exception e)
                {
                    Logging.LogError("Error creating source rule. Error:{0} XML:{1}", e, xmlMethod.OuterXml);
                }
            }
        }

        /// <summary>
        /// There is no try/catch here, unlike the source and propagator helpers, so an exception
        /// from TechnologyRule.CreateFromXml escapes CreateSigRulesFromPolicy and no policy is
        /// returned.
        /// </summary>
        static void _createAndAddTechRules(XmlNode xmlTech, SigRulesPolicy sigPolicy)
        {
            foreach (XmlNode xmlMethod in xmlTech.SelectNodes("method"))
            {
                TechnologyRule rule = TechnologyRule.CreateFromXml(xmlMethod);

                if (rule.Enabled)
                    sigPolicy.SigRules.Add(rule);
                else
                    sigPolicy.DisabledSigs.Add(rule.MethodSignature);
            }
        }


        static void _createAndAddSkipAnalysisRules(XmlNode xmlSkipAnalysis, SigRulesPolicy sigPolicy)
        {
            foreach (XmlNode xmlMethod in xmlSkipAnalysis.SelectNodes("method"))
            {
                // The signature is read before the enabled check because disabled entries are
                // recorded by it. A method without this attribute throws NullReferenceException,
                // which nothing here catches.
                string sig = xmlMethod.Attributes["signature"].Value;
                if (IsRuleEnabled(xmlMethod))
                {
                    // When absent, restrictedToGet defaults to false and actionId to -1; the name
                    // attribute is required only for enabled entries.
                    bool restrictedToGet = XmlUtils.GetBoolAttribute(xmlMethod, "restrictedToGet", false);
                    string name = xmlMethod.Attributes["name"].Value;
                    int actionId = XmlUtils.GetIntAttribute(xmlMethod, "actionId", -1);

                    SkipAnalysisRule rule = new SkipAnalysisRule(name, sig, restrictedToGet, actionId);
                    sigPolicy.SigRules.Add(rule);
                }
                else
                {
                    sigPolicy.DisabledSigs.Add(sig);
                }
            }
        }

        /// <summary>
        /// Follows the same attribute rules as the skip-analysis helper, without restrictedToGet.
        /// </summary>
        static void _createAndAddSkipViaScopeRules(XmlNode xmlSkipViaScope, SigRulesPolicy sigPolicy)
        {
            foreach (XmlNode xmlMethod in xmlSkipViaScope.SelectNodes("method"))
            {
                string sig = xmlMethod.Attributes["signature"].Value;
                if (IsRuleEnabled(xmlMethod))
                {
                    string name = xmlMethod.Attributes["name"].Value;
                    int actionId = XmlUtils.GetIntAttribute(xmlMethod, "actionId", -1);

                    SkipViaScopeRule rule = new SkipViaScopeRule(name, sig, actionId);
                    sigPolicy.SigRules.Add(rule);
                }
                else
                {
                    sigPolicy.DisabledSigs.Add(sig);
                }
            }
        }

        /// <summary>
        /// Reads three fixed subsections, database, ldap and ws, and turns each method entry into
        /// that subsection's rule type. All database rules are added before the ldap rules, and the
        /// ldap rules before the ws rules. No entry errors are caught.
        /// </summary>
        static void _createAndAddComponentRules(XmlNode xmlComponents, SigRulesPolicy sigPolicy)
        {                                                
                foreach (XmlNode xmlMethod in xmlComponents.SelectNodes("database/method"))
                {
                    var rule = ComponentDatabaseRule.CreateFromXml(xmlMethod);
                    if (rule.Enabled)
                        sigPolicy.SigRules.Add(rule);
                    else
                        sigPolicy.DisabledSigs.Add(rule.MethodSignature);
                }
            foreach (XmlNode xmlMethod in xmlComponents.SelectNodes("ldap/method"))
            {
                var rule = ComponentLdapRule.CreateFromXml(xmlMethod);
                if (rule.Enabled)
                    sigPolicy.SigRules.Add(rule);
                else
                    sigPolicy.DisabledSigs.Add(rule.MethodSignature);
            }
            foreach (XmlNode xmlMethod in xmlComponents.SelectNodes("ws/method"))
            {
                var rule = ComponentWsRule.CreateFromXml(xmlMethod);
                if (rule.Enabled)
                    sigPolicy.SigRules.Add(rule);
                else
                    sigPolicy.DisabledSigs.Add(rule.MethodSignature);
            }
        }

        /// <summary>
        /// Treats each method the way the control helper treats each rule: an enabled rule that
        /// fails IsValid is logged with its full entry and dropped, a disabled one goes to
        /// DisabledSigs, and exceptions are logged per entry.
        /// </summary>
        static void _createAndAddPropagatorRules(XmlNode xmlPropagators, SigRulesPolicy sigPolicy)
        {
            foreach (XmlNode xmlMethod in xmlPropagators.SelectNodes("method"))
            {
                try
                {
                    var rule = PropagatorRule.CreateFromXml(xmlMethod);

                    if (rule.Enabled)
                    {
                        if (rule.IsValid())
                        {
                            sigPolicy.SigRules.Add(rule);
                        }
                        else
                        {
                            Logging.LogWarning("Invalid propagator rule specified by policy for sig:{0}. Rule was not added. Fully policy entry:{1}", rule.MethodSignature, xmlMethod.OuterXml);
                        }
                    }
                    else
                    {
                        sigPolicy.DisabledSigs.Add(rule.MethodSignature);
                    }
                }
                catch (Exception e)
                {
                    Logging.LogError("Error creating propagator rule. Error:{0} XML:{1}", e, xmlMethod.OuterXml);
                }
            }
        }

        static void _createAndAddCallbackMethodDiagRules(XmlNode xmlDiagCallbacks, SigRulesPolicy sigPolicy)
        {
            // Only method elements inside a callback-methods child count; without that child, the
            // section adds nothing.
            XmlNode xmlCallbacksMethodList = xmlDiagCallbacks.SelectSingleNode("callback-methods");
            XmlNodeList xmlCallbackMethods = xmlCallbacksMethodList != null ? xmlCallbacksMethodList.SelectNodes("method") : null;
            if (xmlCallbackMethods == null)
                return;

            foreach (XmlNode xmlMethod in xmlCallbackMethods)
            {
                // The null-conditional reads let an entry that lacks a signature be skipped
                // quietly instead of throwing.
                string sig = xmlMethod.Attributes?["signature"]?.Value;
                if (sig == null)
                    continue;

                if (IsRuleEnabled(xmlMethod))
                {
                    var rule = CallbackMethodRule.CreateRule(xmlMethod);
                    sigPolicy.SigRules.Add(rule);
                }
                else
                {
                    sigPolicy.DisabledSigs.Add(sig);
                }
            }
        }

        /// <summary>
        /// Each rule element needs an id. A disabled rule records that id in DisabledTriggers and
        /// none of its events are read, while an enabled rule produces one TriggerRule per event
        /// under its pattern.
        /// </summary>
        static void _createAndAddTriggerRules(XmlNode xmlTriggers, SigRulesPolicy sigPolicy)
        {
            foreach (XmlNode rule in xmlTriggers.SelectNodes("rule"))
            {
                string ruleId = rule.Attributes["id"].Value;
                if (IsRuleEnabled(rule))
                {
                    var xmlPattern = rule.SelectSingleNode("pattern");
                    // A rule without a pattern is dropped without being listed in any collection.
                    if (xmlPattern == null)
                        continue;

                    // One StackBlacklist is built per rule and shared by every event's
                    // TriggerRule.
                    var stackBlacklist = StackBlacklist.CreateFromXml(rule);
                    foreach (XmlNode xmlEvent in xmlPattern.SelectNodes("event"))
                    {
                        try
                        {
                            // Each event has its own enabled flag, which defaults to true. The
                            // trigger is built even when disabled so that its MethodSignature can
                            // be recorded.
                            var enabled = XmlUtils.GetBoolAttribute(xmlEvent, "enabled", true);
                            var trigger = TriggerRule.CreateFromXml(ruleId, stackBlacklist, enabled, xmlEvent);

                            if (enabled)
                                sigPolicy.SigRules.Add(trigger);
                            else
                                sigPolicy.DisabledSigs.Add(trigger.MethodSignature);
                        }
                        catch (Exception e)
                        {
                            Logging.LogError("Error creating trigger rule. Error:{0} XML:{1}", e, xmlEvent.OuterXml);
                        }
                    }
                }
                else
                {
                    sigPolicy.DisabledTriggers.Add(ruleId);
                }
            }
        }

        /// <summary>
        /// Parses the string independently of CreateSigRulesFromPolicy. The //rasp query picks the
        /// first rasp element at any depth; if there is none, the list comes back empty.
        /// </summary>
        public static List<ProtectRule> CreateProtectRulesFromPolicy(string policyXml)
        {
            List<ProtectRule> protectRules = new List<ProtectRule>();
            using (XmlReader reader = XmlUtils.CreateSafeXmlReader(policyXml))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);

                XmlNode xmlPolicy = doc.SelectSingleNode("//rasp");
                if (xmlPolicy != null)
                {
                    foreach (XmlNode xmlProtect in xmlPolicy.SelectNodes("hook-methods/m"))
                    {
                        var reportName = xmlProtect.Attributes["name"] != null ? xmlProtect.Attributes["name"].Value : null; //The name reported in rules evaluated
                        var signature = xmlProtect.Attributes["signature"] != null ? xmlProtect.Attributes["signature"].Value : null; //The signature of the method we want to block
                        // Entries where either attribute is missing or empty are skipped without a
                        // log.
                        if (!string.IsNullOrEmpty(reportName) && !string.IsNullOrEmpty(signature))
                        {
                            ProtectRule rule = new ProtectRule(reportName, signature, true, false, null, false);

                            // When the attributes are absent, hookUnderAssess defaults to true and
                            // hookAfter to false.
                            rule.AddProtectHookUnderAssess = XmlUtils.GetBoolAttribute(xmlProtect, "hookUnderAssess", true);
                            rule.HookAfter = XmlUtils.GetBoolAttribute(xmlProtect, "hookAfter", false);

                            var sourceAttr = xmlProtect.Attributes["source"];
                            if (sourceAttr != null)
                            {
                                // The optional source attribute becomes a DataPointer named
                                // source; without it, Source is left unchanged.
                                rule.Source = DataPointer.Create("source", sourceAttr.Value);
                            }

                            protectRules.Add(rule);
                        }
                    }
                }
            }
            return protectRules;
        }

        /// <summary>
        /// A missing enabled attribute means enabled. A present value goes through bool.TryParse,
        /// which sets enabled to false on failure: "True" or " false " parse, but "yes" or "1"
        /// disable the rule.
        /// </summary>
        static bool IsRuleEnabled(XmlNode node)
        {
            var enabled = true;
            var attribute = node.Attributes["enabled"];
            if (attribute != null)
            {
                bool.TryParse(attribute.Value, out enabled);
            }
            return enabled;
        }
    }
}
