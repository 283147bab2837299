/*
 * Turns a policy XML string into a SigRulesPolicy whose single list holds every rule.
 * CreateSigRulesFromPolicy loads the text through XmlUtils.CreateSafeXmlReader, finds the policy
 * root and visits its known sections in a fixed order. Each section that is present goes to a
 * builder that appends rules to the shared SigRules list, and absent sections are skipped. Rule
 * order therefore follows section order, then document order within a section. The control,
 * source, propagator and trigger builders catch and log per-node errors and go on, while the
 * others let an exception end the whole parse.
 */
using System;
using System.Xml;
using LanlaTra.Policy.Dataflow;
using DalteNo;
using DalteNo.Utilities;
using LanlaTra.Policy.Tech;
using LanlaTra.Policy.Protect;
using ControlRule = LanlaTra.Policy.Dataflow.ControlRule;

namespace LanlaTra.Policy
{
    public class PolicyParser : IPolicyParser
    {

        /// <summary>
        /// Instance entry point for the IPolicyParser interface; it only calls the static builder.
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

                // If the root element is not named policy this is null, and the next line throws a
                // NullReferenceException.
                var policyNode = doc.SelectSingleNode("policy");

                // Each section is looked up once as a direct child of policy, so a repeated
                // section element is ignored after the first.
                var controlNode = policyNode.SelectSingleNode("tag-lists");
                if (controlNode != null)
                {
                    CreateControlRules(controlNode, rulesPolicy);
                }
                
                var sourcesNode = policyNode.SelectSingleNode("sources");
                if (sourcesNode != null)
                {
                    CreateSourceRules(sourcesNode, rulesPolicy);
                }

                var propagatorsNode = policyNode.SelectSingleNode("propagators");
                if (propagatorsNode != null)
                {
                    CreatePropagatorRules(propagatorsNode, rulesPolicy);
                }

                var componentsNode = policyNode.SelectSingleNode("components");
                if (componentsNode != null)
                {
                    CreateComponentRules(componentsNode, rulesPolicy);
                }

                var techNode = policyNode.SelectSingleNode("technologies");
                if (techNode != null)
                {
                    CreateTechnologyRules(techNode, rulesPolicy);
                }

                var skipAnalysisNode = policyNode.SelectSingleNode("skip-analysis");
                if (skipAnalysisNode != null)
                {
                    CreateSkipAnalysisRules(skipAnalysisNode, rulesPolicy);
                }

                var skipViaScopeNode = policyNode.SelectSingleNode("skip-via-scope");
                if (skipViaScopeNode != null)
                {
                    CreateSkipViaScopeRules(skipViaScopeNode, rulesPolicy);
                }

                var rulesNode = policyNode.SelectSingleNode("rules");
                if (rulesNode!=null)
                {
                    CreateTriggerRules(rulesNode, rulesPolicy);
                }

                var callbacksNode = policyNode.SelectSingleNode("callbacks");
                if (callbacksNode != null)
                {
                    CreateCallbackMethods(callbacksNode, rulesPolicy);
                }

                // The reader is disposed when the using block exits, after the policy has been
                // handed back.
                return rulesPolicy;
            }
        }

        private static void CreateControlRules(XmlNode controlsNode, SigRulesPolicy rulesPolicy)
        {
            var nodes = controlsNode.SelectNodes("tag-list");
            // One tag-list node can produce several control rules; each is checked with IsValid
            // and only valid ones are kept, while the rest are logged as warnings.
            foreach (XmlNode node in nodes)
            {
                try
                {
                    var rules = ControlRule.CreateFromXml(node);
                    foreach (var rule in rules)
                    {
                        if (rule.IsValid())
                        {
                            rulesPolicy.SigRules.Add(rule);
                        }
                        else
                        {
                            Common.Logs.Logging.GlobalLogger.Warn(
                                "Invalid control rule specified by policy for sig:{0}. Rule was not added.",
                                rule.MethodSignature);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string errorMessage = "Error creating control rules. XML: " + node.OuterXml;
                    // An exception from one tag-list is logged with the node's XML and the loop
                    // moves on; rules already added stay in the policy.
                    Common.Logs.Logging.GlobalLogger.Error(ex, errorMessage);
                }
            }
        }

        private static void CreateSourceRules(XmlNode sourcesNode, SigRulesPolicy rulesPolicy)
        {
            // Each method node becomes one source rule, added without a validity check.
            var sourceNodes = sourcesNode.SelectNodes("method");
            foreach (XmlNode node in sourceNodes)
            {
                try
                {
                    var rule = SourceRule.CreateFromXml(node);
                    rulesPolicy.SigRules.Add(rule);
                }
                catch (Exception ex)
                {
                    string errorMessage = string.Format("Error creating source rule. Error:{0} XML:{1}", 0,
                                                                              node.OuterXml);
                    Common.Logs.Logging.GlobalLogger.Error(ex, errorMessage);
                }
            }
        }

        private static void CreateTechnologyRules(XmlNode techRuleNode, SigRulesPolicy rulesPolicy)
        {
            var methodNodes = techRuleNode.SelectNodes("method");
            foreach (XmlNode node in methodNodes)
            {
                // Unlike the source builder, this loop catches no failure, so one bad technology
                // node throws out of Parse and no policy is returned.
                var techRule = TechnologyRule.CreateFromXml(node);
                rulesPolicy.SigRules.Add(techRule);
            }
        }

        private static void CreateSkipAnalysisRules(XmlNode skipAnalysisNode, SigRulesPolicy rulesPolicy)
        {
            var methodNodes = skipAnalysisNode.SelectNodes("method");
            foreach (XmlNode node in methodNodes)
            {
                // A missing signature or name attribute throws; restrictedToGet defaults to false
                // when it is absent.
                var sig = node.Attributes["signature"].Value;
                var restrictedToGet =XmlUtils.GetBoolAttribute(node, "restrictedToGet", false);
                var rule = new SkipAnalysisRule(node.Attributes["name"].Value, sig, restrictedToGet);
                rulesPolicy.SigRules.Add(rule);
            }
        }
        private static void CreateSkipViaScopeRules(XmlNode skipViaScopeNode, SigRulesPolicy rulesPolicy)
        {
            var methodNodes = skipViaScopeNode.SelectNodes("method");
            foreach (XmlNode node in methodNodes)
            {
                var sig = node.Attributes["signature"].Value;
                var rule = new SkipViaScopeRule(node.Attributes["name"].Value, sig);
                rulesPolicy.SigRules.Add(rule);
            }
        }

        private static void CreateComponentRules(XmlNode componentsNode, SigRulesPolicy rulesPolicy)
        {
            // Methods are read from the database, ldap and ws child sections in that order, each
            // with its own rule type.
            var dbNodes = componentsNode.SelectNodes("database/method");
            foreach (XmlNode node in dbNodes)
            {
                var rule = ComponentDatabaseRule.CreateFromXml(node);
                rulesPolicy.SigRules.Add(rule);
            }

            var ldapNodes = componentsNode.SelectNodes("ldap/method");
            foreach (XmlNode node in ldapNodes)
            {
                var rule = ComponentLdapRule.CreateFromXml(node);
                rulesPolicy.SigRules.Add(rule);
            }

            var wsNodes = componentsNode.SelectNodes("ws/method");
            foreach (XmlNode node in wsNodes)
            {
                var rule = ComponentWsRule.CreateFromXml(node);
                rulesPolicy.SigRules.Add(rule);
            }
        }
 
        private static void CreatePropagatorRules(XmlNode propagators, SigRulesPolicy rulesPolicy)
        {
            var propNodes = propagators.SelectNodes("method");

            foreach (XmlNode node in propNodes)
            {
                try
                {
                    var rule = PropagatorRule.CreateFromXml(node);

                    // Propagator rules that fail IsValid are not added, and the warning includes
                    // the full node XML so the entry can be found.
                    if (rule.IsValid())
                    {
                        rulesPolicy.SigRules.Add(rule);
                    }
                    else
                    {
                        Common.Logs.Logging.GlobalLogger.Warn(
                            "Invalid propagator rule specified by policy for sig:{0}. Rule was not added. Fully policy entry:{1}",
                            rule.MethodSignature, node.OuterXml);
                    }
                }
                catch (Exception ex)
                {
                    string errorMessage = "Error creating propagator rule. XML:" + node.OuterXml;
                    Common.Logs.Logging.GlobalLogger.Error(ex, errorMessage);
                }
            }
        }


        private static void CreateCallbackMethods(XmlNode callbacksNode, SigRulesPolicy rulesPolicy)
        {
            // Only method nodes under callbacks/callback-methods are read; if callback-methods is
            // absent the null-conditional gives null and nothing is added.
            var methods = callbacksNode.SelectSingleNode("callback-methods")?.SelectNodes("method");
            if (methods == null)
            {
                return;
            }

            foreach (XmlNode node in methods)
            {
                // A method without a signature attribute, or a node with no attributes at all, is
                // skipped silently rather than logged.
                if (node.Attributes?["signature"]?.Value != null)
                {
                    var rule = CallbackMethodRule.CreateFromXml(node);
                    rulesPolicy.SigRules.Add(rule);
                }
            }
        }

        private static void CreateTriggerRules(XmlNode triggers, SigRulesPolicy rulesPolicy)
        {
            var ruleNodes = triggers.SelectNodes("rule");
            foreach (XmlNode ruleNode in ruleNodes)
            {
                // The id is read outside the try, so a rule element without an id throws out of
                // Parse.
                var id = ruleNode.Attributes["id"].Value;
                
                var pattern = ruleNode.SelectSingleNode("pattern");
                // A rule element with no pattern child contributes nothing.
                if (pattern != null)
                {
                    // The stack denylist is built once from the rule element and shared by every
                    // trigger rule made from its events; a rule with two event nodes adds two
                    // TriggerRules with the same id and denylist.
                    var denyList = StackDenylist.CreateFromXml(ruleNode);

                    var eventNodes = pattern.SelectNodes("event");
                    foreach (XmlNode node in eventNodes)
                    {
                        try
                        {
                            var rule = TriggerRule.CreateFromXml(id,denyList, node);
                            rulesPolicy.SigRules.Add(rule);
                        }
                        catch (Exception ex)
                        {
                            string errorMessage = "Error creating trigger rule. XML:" + node.OuterXml;
                            Common.Logs.Logging.GlobalLogger.Error(ex, errorMessage);
                        }
                    }
                }
            }
        }
    }
}
