/*
 * Reports WCF service behaviors whose serviceDebug element turns on exception details in faults,
 * under id "wcf-exception-details". Both evaluation paths select the behavior children of the
 * serviceBehaviors node through the shared XPath. They pass each serviceDebug child to one parsing
 * helper and add one finding per matching behavior. Evaluate also requires a parsed
 * ServiceModelSectionGroup and uses its whole behaviors section as the snippet.
 * EvaluateWithOnlyXml needs no parsed group and snapshots only the matching behavior.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.ServiceModel.Configuration;
using System.Xml;

namespace GalveLor.WebConfig.Rules
{
    /// <summary>
    /// WARNING: DO NOT RERUN RuleGenerator.exe ON THIS FILE
    /// </summary>
    public class WCFExceptionRule : BaseWebConfigRule
    {
        /// <summary>
        /// This path is shared by both evaluation methods, so changing it moves where both of them
        /// look for behaviors.
        /// </summary>
        public const string ServiceBehaviorsXPath = "configuration/system.serviceModel/behaviors/serviceBehaviors";

        public WCFExceptionRule() : base("wcf-exception-details")
        {
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            ServiceModelSectionGroup serviceModelSectionGroup = webConfigWrapper.GetServiceModelSectionGroup();

            // The group is needed later because the snippet is built from its Behaviors section.
            // Without it the method returns before reading any XML.
            if (serviceModelSectionGroup == null)
            {
                return;
            }

            XmlNode nodeServiceBehaviors = webConfigWrapper.SelectNodeForPath(ServiceBehaviorsXPath);

            if (nodeServiceBehaviors == null)
            {
                return;
            }

            // This selects only direct "behavior" children of serviceBehaviors. A node with no
            // such children gives an empty list, and the loop below then adds nothing.
            XmlNodeList serviceBehavior = nodeServiceBehaviors.SelectNodes("behavior");

            if (serviceBehavior == null)
            {
                return;
            }

            // Every matching behavior adds its own finding. In this path each of those findings
            // carries the same snippet, the raw XML of the entire behaviors section.
            foreach (XmlNode serviceBehaviorNode in serviceBehavior)
            {
                XmlNode serviceDebugSetting = serviceBehaviorNode.SelectSingleNode("serviceDebug");
                if (serviceDebugSetting != null && getIncludeExceptionDetailInFaultsSetting(serviceDebugSetting))
                {
                    var snippet = webConfigWrapper.CreateSnippet(serviceModelSectionGroup.Behaviors.SectionInformation.GetRawXml());
                    FindingDTM finding = CreateFinding("wcf-exception-details", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        /// <summary>
        /// Returns the value of the "includeExceptionDetailInFaults" attribute from the "serviceDebug" node
        /// </summary>
        /// <param name="serviceDebugNode">The "serviceDebug" node from a system.serviceModel section in a Web.config file</param>
        /// <returns>Returns the value of the serviceDebugNode "includeExceptionDetailInFaults" attribute if it is present and successfully parsed into a bool. Defaults to false.</returns>
        private static bool getIncludeExceptionDetailInFaultsSetting(XmlNode serviceDebugNode)
        {
            // Starting at false means a missing attribute list or a missing attribute yields
            // false.
            bool foundSetting = false;

            var attributes = serviceDebugNode.Attributes;
            // Attributes is checked for null before it is indexed, which covers nodes that carry
            // no attribute collection.
            if (attributes != null)
            {
                var includeExceptionDetailInFaultsAttribute = serviceDebugNode.Attributes["includeExceptionDetailInFaults"];
                if (includeExceptionDetailInFaultsAttribute != null)
                {
                    // The return value of TryParse is ignored. TryParse accepts "true" in any
                    // letter case, so "True" counts as true. Unparseable text such as "yes" sets
                    // foundSetting to false.
                    bool.TryParse(includeExceptionDetailInFaultsAttribute.Value, out foundSetting);
                }
            }

            return foundSetting;
        }

        /// <summary>
        /// This path does not consult ServiceModelSectionGroup, so it still runs when the parsed
        /// group is unavailable.
        /// </summary>
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var serviceBehaviors = webConfigWrapper.SelectNodeForPath(ServiceBehaviorsXPath);
            if (serviceBehaviors != null)
            {
                var behaviors = serviceBehaviors.SelectNodes("behavior");
                if (behaviors != null)
                {
                    foreach (XmlNode behaviorNode in behaviors)
                    {
                        var serviceDebugSetting = behaviorNode.SelectSingleNode("serviceDebug");
                        if (serviceDebugSetting != null && getIncludeExceptionDetailInFaultsSetting(serviceDebugSetting))
                        {
                            // The snippet is this behavior's inner XML, so each finding shows only
                            // the behavior that triggered it and not the whole behaviors section.
                            var snippet = webConfigWrapper.CreateSnippet(behaviorNode.InnerXml);
                            FindingDTM finding = CreateFinding("wcf-exception-details", webConfigWrapper, snippet);
                            result.Add(finding);
                        }
                    }
                }
            }
        }
    }
}
