/*
 * Flags WCF service behaviors whose serviceDebug element turns on includeExceptionDetailInFaults.
 * Both evaluation paths find the serviceBehaviors node by XPath and visit each behavior child.
 * They add one finding for each behavior whose serviceDebug attribute parses as true. Evaluate
 * first requires a service model section group and uses the raw XML of the whole behaviors section
 * as every snippet. EvaluateWithOnlyXml skips that requirement and uses each behavior's own
 * InnerXml.
 */
using System.Collections.Generic;
using System.ServiceModel.Configuration;
using System.Xml;
using DalteNo.TeamServerMessages.Finding;

namespace GalveLor.WebConfig.Rules
{
    public class WCFExceptionRule : BaseWebConfigRule
    {
        /// <summary>
        /// Path handed to the wrapper to find the serviceBehaviors element under
        /// system.serviceModel.
        /// </summary>
        public const string ServiceBehaviorsXPath = "configuration/system.serviceModel/behaviors/serviceBehaviors";

        public WCFExceptionRule()
            : base("wcf-exception-details")
        {
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            ServiceModelSectionGroup serviceModel = webConfigWrapper.GetServiceModelSectionGroup();
            // Without a service model section group nothing is reported and the XML path is never
            // looked up.
            if (serviceModel == null)
            {
                return;
            }

            XmlNode serviceBehaviors = webConfigWrapper.SelectNodeForPath(ServiceBehaviorsXPath);
            if (serviceBehaviors != null)
            {
                // Only direct behavior children are selected; three matching behaviors yield three
                // findings, all sharing the same section snippet.
                var serviceDebugNodes = serviceBehaviors.SelectNodes("behavior");
                if (serviceDebugNodes != null)
                {
                    foreach (object behaviorNode in serviceDebugNodes)
                    {
                        var behaviorSettingsNode = ((XmlNode)behaviorNode).SelectSingleNode("serviceDebug");
                        if (behaviorSettingsNode != null)
                        {
                            if (CheckExceptionDetailInFaults(behaviorSettingsNode))
                            {
                                string snippet = webConfigWrapper.CreateSnippet(serviceModel.Behaviors.SectionInformation.GetRawXml());
                                var finding = CreateFinding("wcf-exception-details", webConfigWrapper, snippet);
                                result.Add(finding);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the attribute collection or the attribute is missing; bool.TryParse
        /// accepts true in any letter case, and any other text leaves the result false.
        /// </summary>
        private static bool CheckExceptionDetailInFaults(XmlNode serviceMetadataNode)
        {
            bool isEnabled = false; // Default per Microsoft is false.
            if (serviceMetadataNode.Attributes != null)
            {
                var includeExceptionDetailInFaults = serviceMetadataNode.Attributes["includeExceptionDetailInFaults"];
                if (includeExceptionDetailInFaults != null)
                {
                    bool.TryParse(includeExceptionDetailInFaults.Value, out isEnabled);
                }
            }

            return isEnabled;
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            XmlNode serviceBehaviors = webConfigWrapper.SelectNodeForPath(ServiceBehaviorsXPath);
            if (serviceBehaviors != null)
            {
                var serviceDebugNodes = serviceBehaviors.SelectNodes("behavior");
                if (serviceDebugNodes != null)
                {
                    foreach (XmlNode behaviorNode in serviceDebugNodes)
                    {
                        var behaviorSettingsNode = behaviorNode.SelectSingleNode("serviceDebug");
                        if (behaviorSettingsNode != null)
                        {
                            if (CheckExceptionDetailInFaults(behaviorSettingsNode))
                            {
                                // The snippet here is the matching behavior's InnerXml, so each
                                // finding points at its own behavior.
                                string snippet = webConfigWrapper.CreateSnippet(behaviorNode.InnerXml);
                                var finding = CreateFinding("wcf-exception-details", webConfigWrapper, snippet);
                                result.Add(finding);
                            }
                        }
                    }
                }
            }
        }
    }
}
