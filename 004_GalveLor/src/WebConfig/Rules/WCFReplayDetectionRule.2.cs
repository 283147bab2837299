/*
 * Flags WCF custom bindings whose security settings turn replay detection off. GetCustomBindings
 * finds the first binding element under customBinding and collects it together with its same-named
 * element siblings. Each binding is then checked separately for localServiceSettings and
 * localClientSettings, so one binding can give two findings. Evaluate needs a service model
 * section group and uses the whole bindings section as the snippet. EvaluateWithOnlyXml uses each
 * binding's InnerXml.
 */
using System.Collections.Generic;
using System.ServiceModel.Configuration;
using System.Xml;
using DalteNo.TeamServerMessages.Finding;

namespace GalveLor.WebConfig.Rules
{
    public class WCFReplayDetectionRule : BaseWebConfigRule
    {
        /// <summary>
        /// XPath to the binding elements of customBinding; the wrapper hands back a single node,
        /// the first match.
        /// </summary>
        public const string CustomBindingXPath = "configuration/system.serviceModel/bindings/customBinding/binding";

        public WCFReplayDetectionRule()
            : base("wcf-detect-replays")
        {
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            ServiceModelSectionGroup serviceModel = webConfigWrapper.GetServiceModelSectionGroup();
            if (serviceModel == null)
            {
                return;
            }

            // Every binding element alongside the first matching one is examined.
            foreach (XmlNode customBinding in GetCustomBindings(webConfigWrapper))
            {
                // The service and client checks are independent, so a binding with detectReplays
                // false in both places adds two findings with the same snippet.
                if (CheckServiceCustomBindingForReplayDetection(customBinding))
                {
                    string snippet = webConfigWrapper.CreateSnippet(serviceModel.Bindings.SectionInformation.GetRawXml());
                    var finding = BaseWebConfigRule.CreateFinding("wcf-detect-replays", webConfigWrapper, snippet);
                    result.Add(finding);
                }

                if (CheckClientCustomBindingForReplayDetection(customBinding))
                {
                    string snippet = webConfigWrapper.CreateSnippet(serviceModel.Bindings.SectionInformation.GetRawXml());
                    var finding = BaseWebConfigRule.CreateFinding("wcf-detect-replays", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        /// <summary>
        /// Starts from true, so a missing localServiceSettings element or detectReplays attribute
        /// means no finding; detectReplays="false" parses to false, and the negated return then
        /// reports it.
        /// </summary>
        private static bool CheckServiceCustomBindingForReplayDetection(XmlNode node)
        {
            bool isDetectReplays = true; // Default per Microsoft is true.
            var localServiceSettingsNode = node.SelectSingleNode("security/localServiceSettings");
            if (localServiceSettingsNode != null && localServiceSettingsNode.Attributes != null)
            {
                var detectReplaysNode = localServiceSettingsNode.Attributes["detectReplays"];
                if (detectReplaysNode != null)
                {
                    bool.TryParse(detectReplaysNode.Value, out isDetectReplays);
                }
            }

            return !isDetectReplays;
        }

        /// <summary>
        /// Mirrors the service check for security/localClientSettings, with the same starting value
        /// of true.
        /// </summary>
        private static bool CheckClientCustomBindingForReplayDetection(XmlNode node)
        {
            bool isDetectReplays = true; // Default per Microsoft is true.
            var localClientSettingsNode = node.SelectSingleNode("security/localClientSettings");
            if (localClientSettingsNode != null && localClientSettingsNode.Attributes != null)
            {
                var detectReplaysNode = localClientSettingsNode.Attributes["detectReplays"];
                if (detectReplaysNode != null)
                {
                    bool.TryParse(detectReplaysNode.Value, out isDetectReplays);
                }
            }

            return !isDetectReplays;
        }

        /// <summary>
        /// When the path matches nothing, first is null, so the loop never runs and an empty list
        /// comes back; otherwise text, comments and other-named elements among the siblings are
        /// skipped.
        /// </summary>
        private static List<XmlNode> GetCustomBindings(WebConfigWrapper webConfigWrapper)
        {
            var bindings = new List<XmlNode>();
            XmlNode first = webConfigWrapper.SelectNodeForPath(CustomBindingXPath);
            for (XmlNode node = first; node != null; node = node.NextSibling)
            {
                // Matching on first.Name keeps only elements named like the first binding, in
                // document order.
                if (node.NodeType == XmlNodeType.Element && node.Name == first.Name)
                {
                    bindings.Add(node);
                }
            }

            return bindings;
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            foreach (XmlNode customBinding in GetCustomBindings(webConfigWrapper))
            {
                if (CheckServiceCustomBindingForReplayDetection(customBinding))
                {
                    // Here the snippet is the binding's own InnerXml rather than the whole
                    // bindings section.
                    string snippet = webConfigWrapper.CreateSnippet(customBinding.InnerXml);
                    var finding = BaseWebConfigRule.CreateFinding("wcf-detect-replays", webConfigWrapper, snippet);
                    result.Add(finding);
                }

                if (CheckClientCustomBindingForReplayDetection(customBinding))
                {
                    string snippet = webConfigWrapper.CreateSnippet(customBinding.InnerXml);
                    var finding = BaseWebConfigRule.CreateFinding("wcf-detect-replays", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }
    }
}
