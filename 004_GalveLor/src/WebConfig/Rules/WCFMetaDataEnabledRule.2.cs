/*
 * Flags WCF service behaviors that publish metadata over HTTP or HTTPS GET. Both paths find the
 * serviceBehaviors node by XPath and visit each behavior child. Each serviceMetadata element is
 * checked for httpGetEnabled and httpsGetEnabled, so one behavior can produce two findings. Every
 * finding goes through the private CreateFinding, which records the attribute that triggered it as
 * settingType. Evaluate needs a service model section group and uses the whole behaviors section
 * as the snippet. EvaluateWithOnlyXml uses the behavior's InnerXml.
 */
using System.Collections.Generic;
using System.ServiceModel.Configuration;
using System.Xml;
using DalteNo.TeamServerMessages.Finding;

namespace GalveLor.WebConfig.Rules
{
    public class WCFMetaDataEnabledRule : BaseWebConfigRule
    {
        /// <summary>
        /// Points at the serviceBehaviors element under system.serviceModel, the same path the
        /// exception-detail rule uses.
        /// </summary>
        public const string ServiceBehaviorsXPath = "configuration/system.serviceModel/behaviors/serviceBehaviors";

        public WCFMetaDataEnabledRule()
            : base("wcf-metadata-enabled")
        {
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            ServiceModelSectionGroup serviceModel = webConfigWrapper.GetServiceModelSectionGroup();
            if (serviceModel == null)
            {
                // No service model section group means no findings and no XML lookup.
                return;
            }

            XmlNode serviceBehaviors = webConfigWrapper.SelectNodeForPath(ServiceBehaviorsXPath);
            if (serviceBehaviors != null)
            {
                var serviceMetaDataNodes = serviceBehaviors.SelectNodes("behavior");
                if (serviceMetaDataNodes != null)
                {
                    foreach (object behaviorNode in serviceMetaDataNodes)
                    {
                        var behaviorSettingsNode = ((XmlNode)behaviorNode).SelectSingleNode("serviceMetadata");
                        if (behaviorSettingsNode != null)
                        {
                            // The two attributes are tested independently; a serviceMetadata with
                            // both set to true adds two findings, with settingType httpGetEnabled
                            // and httpsGetEnabled and identical snippets.
                            if (CheckBehaviorForGetMetadataEnabled(behaviorSettingsNode, "httpGetEnabled"))
                            {
                                string snippet = webConfigWrapper.CreateSnippet(serviceModel.Behaviors.SectionInformation.GetRawXml());
                                CreateFinding(webConfigWrapper, snippet, "httpGetEnabled", result);
                            }

                            if (CheckBehaviorForGetMetadataEnabled(behaviorSettingsNode, "httpsGetEnabled"))
                            {
                                string snippet = webConfigWrapper.CreateSnippet(serviceModel.Behaviors.SectionInformation.GetRawXml());
                                CreateFinding(webConfigWrapper, snippet, "httpsGetEnabled", result);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the attribute named by settingType; an absent attribute or text that bool.TryParse
        /// rejects gives false, and the local named httpGetEnabled holds whichever attribute was
        /// requested.
        /// </summary>
        private static bool CheckBehaviorForGetMetadataEnabled(XmlNode serviceMetadataNode, string settingType)
        {
            bool isMetadataEnabled = false; // Default per Microsoft is false.
            if (serviceMetadataNode.Attributes != null)
            {
                var httpGetEnabled = serviceMetadataNode.Attributes[settingType];
                if (httpGetEnabled != null)
                {
                    bool.TryParse(httpGetEnabled.Value, out isMetadataEnabled);
                }
            }

            return isMetadataEnabled;
        }

        /// <summary>
        /// Wraps the base factory: the qualified call reaches the static three-argument
        /// BaseWebConfigRule.CreateFinding, then the settingType property is added before the
        /// finding joins result.
        /// </summary>
        private static void CreateFinding(WebConfigWrapper webConfigWrapper, string snippet, string settingType, List<FindingDTM> result)
        {
            var finding = BaseWebConfigRule.CreateFinding("wcf-metadata-enabled", webConfigWrapper, snippet);
            finding.Properties.Add("settingType", settingType);
            result.Add(finding);
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            XmlNode serviceBehaviors = webConfigWrapper.SelectNodeForPath(ServiceBehaviorsXPath);
            if (serviceBehaviors != null)
            {
                var serviceMetaDataNodes = serviceBehaviors.SelectNodes("behavior");
                if (serviceMetaDataNodes != null)
                {
                    foreach (XmlNode behaviorNode in serviceMetaDataNodes)
                    {
                        var behaviorSettingsNode = behaviorNode.SelectSingleNode("serviceMetadata");
                        if (behaviorSettingsNode != null)
                        {
                            if (CheckBehaviorForGetMetadataEnabled(behaviorSettingsNode, "httpGetEnabled"))
                            {
                                // The snippet is the behavior's InnerXml, so findings from
                                // different behaviors carry different snippets.
                                string snippet = webConfigWrapper.CreateSnippet(behaviorNode.InnerXml);
                                CreateFinding(webConfigWrapper, snippet, "httpGetEnabled", result);
                            }

                            if (CheckBehaviorForGetMetadataEnabled(behaviorSettingsNode, "httpsGetEnabled"))
                            {
                                string snippet = webConfigWrapper.CreateSnippet(behaviorNode.InnerXml);
                                CreateFinding(webConfigWrapper, snippet, "httpsGetEnabled", result);
                            }
                        }
                    }
                }
            }
        }
    }
}
