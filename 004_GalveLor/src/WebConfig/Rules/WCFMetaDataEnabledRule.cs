using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using System.Xml;
using System.ServiceModel.Configuration;

namespace GalveLor.WebConfig.Rules
{
    /// <summary>
    /// WARNING: DO NOT RERUN RuleGenerator.exe ON THIS FILE
    /// </summary>
    public class WCFMetaDataEnabledRule : BaseWebConfigRule
    {
        /// <summary>
        /// The same path is also declared in WCFExceptionRule; keep the two in sync.
        /// </summary>
        public const string ServiceBehaviorsXPath = "configuration/system.serviceModel/behaviors/serviceBehaviors";

        public WCFMetaDataEnabledRule() : base("wcf-metadata-enabled")
        {
        }

        /// <summary>
        /// HTTP and HTTPS Metadata enabled/disabled checking is done here.
        /// Currently this is done by deserializing using <see cref="System.ServiceModel.Configuration.ServiceModelSectionGroup"/> class.
        /// The hope is this will allow us to rely more on WCF defined classes that define how things are done in the .config file.
        /// 
        /// Note that the way in which you enable/disable the WCF Meta data using the .config file is different than other classes.
        /// We are doing things the WCF way.
        /// See https://msdn.microsoft.com/en-us/library/ms731412(v=vs.110).aspx - Handling the publication of service metadata via configuration
        /// </summary>
        /// <param name="webConfigWrapper">The <see cref="WebConfigWrapper"/> for the web.config file being analyzed</param>
        /// <param name="result">The list of <see cref="FindingDTM"/> that we is going to be sent to TeamServer</param>
        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            // A null group means the file has no service model configuration and there is nothing
            // to report.
            ServiceModelSectionGroup serviceModelSectionGroup = webConfigWrapper.GetServiceModelSectionGroup();

            if (serviceModelSectionGroup == null)
            {
                return;
            }

            // Behaviors are walked in the raw XML so each one is tested on its own.
            XmlNode nodeServiceBehaviors = webConfigWrapper.SelectNodeForPath(ServiceBehaviorsXPath);

            if (nodeServiceBehaviors == null)
            {
                return;
            }

            XmlNodeList serviceBehavior = nodeServiceBehaviors.SelectNodes("behavior");

            if (serviceBehavior == null)
            {
                return;
            }

            foreach (XmlNode serviceBehaviorNode in serviceBehavior)
            {
                // A behavior with no serviceMetadata element publishes nothing and is skipped.
                XmlNode serviceMetadataSetting = serviceBehaviorNode.SelectSingleNode("serviceMetadata");
                if (serviceMetadataSetting != null)
                {
                    // HTTP and HTTPS are checked separately, so one behavior that enables both
                    // yields two findings, each tagged with its settingType.
                    bool foundHttpGetEnabled = getWCFMetaDataEnabledSetting(serviceMetadataSetting, "httpGetEnabled");
                    bool foundHttpsGetEnabled = getWCFMetaDataEnabledSetting(serviceMetadataSetting, "httpsGetEnabled");
                    if (foundHttpGetEnabled == true)
                    {
                        // The snippet is the whole behaviors section, so several findings from
                        // different behaviors carry the same text.
                        var snippet = webConfigWrapper.CreateSnippet(serviceModelSectionGroup.Behaviors.SectionInformation.GetRawXml());
                        createWCFMetadataFindingDTM(webConfigWrapper, snippet, "httpGetEnabled", result);
                    }

                    if (foundHttpsGetEnabled == true)
                    {
                        var snippet = webConfigWrapper.CreateSnippet(serviceModelSectionGroup.Behaviors.SectionInformation.GetRawXml());
                        createWCFMetadataFindingDTM(webConfigWrapper, snippet, "httpsGetEnabled", result);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the value of httpGetEnabled or httpsGetEnabled.
        /// </summary>
        /// <param name="serviceMetadataNode">The serviceMetadata node from the web.config file.</param>
        /// <param name="attributeName">Either the string "httpGetEnabled" or "httpsGetEnabled"</param>
        private static bool getWCFMetaDataEnabledSetting(XmlNode serviceMetadataNode, string attributeName)
        {
            // Stays false when the attribute is missing or is not a bool string; TryParse ignores
            // case, so "True" counts as enabled.
            bool foundSetting = false;

            var attributes = serviceMetadataNode.Attributes;
            if (attributes != null)
            {
                // Despite the variable name, this holds whichever attribute was requested, HTTP or
                // HTTPS.
                var httpGetAttribute = attributes[attributeName];
                
                if (httpGetAttribute != null)
                {
                    bool.TryParse(httpGetAttribute.Value, out foundSetting);
                }   
            }

            return foundSetting;
        }

        /// <summary>
        /// Creates the FindingDTM for a wcf metadata setting and adds it to the result.
        /// </summary>
        /// <param name="webConfigWrapper">The <see cref="WebConfigWrapper"/> for the web.config file being analyzed</param>
        /// <param name="snippet">The XML snippet that needs to be sent to TeamServer</param>
        /// <param name="settingTypeProperty">Value of the property "settingType": Either the string "httpGetEnabled" or "httpsGetEnabled"</param>
        /// <param name="result">The list of <see cref="FindingDTM"/> that we is going to be sent to TeamServer</param>
        private static void createWCFMetadataFindingDTM(WebConfigWrapper webConfigWrapper, string snippet, string settingTypeProperty, List<FindingDTM> result)
        {
            FindingDTM finding = CreateFinding("wcf-metadata-enabled", webConfigWrapper, snippet);
            // settingType tells HTTP and HTTPS findings apart, since both share one rule id.
            finding.Properties.Add("settingType", settingTypeProperty);
            result.Add(finding);
        }

        /// <summary>
        /// For older projects just analyze the web.config file text instead of using the .NET deserialization classes to get the values of the setting
        /// </summary>
        /// <param name="webConfigWrapper">The <see cref="WebConfigWrapper"/> for the web.config file being analyzed</param>
        /// <param name="result">The list of <see cref="FindingDTM"/> that we is going to be sent to TeamServer</param>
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
                        var serviceMetadataSetting = behaviorNode.SelectSingleNode("serviceMetadata");
                        if (serviceMetadataSetting != null)
                        {
                            if (getWCFMetaDataEnabledSetting(serviceMetadataSetting, "httpGetEnabled") == true)
                            {
                                // Here the snippet is only the inner XML of the matching behavior,
                                // narrower than in Evaluate.
                                var snippet = webConfigWrapper.CreateSnippet(behaviorNode.InnerXml);
                                createWCFMetadataFindingDTM(webConfigWrapper, snippet, "httpGetEnabled", result);
                            }

                            if (getWCFMetaDataEnabledSetting(serviceMetadataSetting, "httpsGetEnabled") == true)
                            {
                                var snippet = webConfigWrapper.CreateSnippet(behaviorNode.InnerXml);
                                createWCFMetadataFindingDTM(webConfigWrapper, snippet, "httpsGetEnabled", result);
                            }
                        }
                    }
                }
            }
        }
    }
}
