using DalteNo.TeamServerMessages.Finding;

#if NET451
using System.Collections.Generic;
using GalveLor.WebConfig;
using GalveLor.WebConfig.Rules;
using System.ServiceModel.Configuration;
using System.Xml;
#endif

namespace GalveLor.WebConfig.Rules
{
    /// <summary>
    /// Rule that determines if WCF servers or clients are disabled from detecting replays
    /// </summary>
    public class WCFReplayDetectionRule : BaseWebConfigRule
    {
        #region Fields

        /// <summary>
        /// Security section on custom bindings where replays are detected
        /// </summary>
        public const string CustomBindingXPath = "configuration/system.serviceModel/bindings/customBinding/binding";

        #endregion Fields

#if NET451
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="WCFReplayDetectionRule"/> class
        /// </summary>
        public WCFReplayDetectionRule()
            : base("wcf-detect-replays")
        {
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// The evaluate.
        /// </summary>
        /// <param name="webConfigWrapper">
        /// The web config wrapper.
        /// </param>
        /// <param name="result">
        /// The result.
        /// </param>
        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var serviceModel = webConfigWrapper.GetServiceModelSectionGroup();
            if (serviceModel == null)
            {
                return;
            }

            var bindingNode = webConfigWrapper.SelectNodeForPath(CustomBindingXPath);
            if (bindingNode == null)
            {
                return;
            }

            foreach (XmlNode customBinding in bindingNode.ParentNode.SelectNodes("binding"))
            {
                if (IsServerVulnerable(customBinding))
                {
                    var snippetLocal = webConfigWrapper.CreateSnippet(serviceModel.Bindings.SectionInformation.GetRawXml());
                    var rootFindingLocal = CreateFinding("wcf-detect-replays", webConfigWrapper, snippetLocal);
                    result.Add(rootFindingLocal);
                }

                if (IsClientVulnerable(customBinding))
                {
                    var originalSnippetClient = webConfigWrapper.CreateSnippet(serviceModel.Bindings.SectionInformation.GetRawXml());
                    var rootFindingClient = CreateFinding("wcf-detect-replays", webConfigWrapper, originalSnippetClient);

                    result.Add(rootFindingClient);
                }
            }
        }

        private static bool IsServerVulnerable(XmlNode node)
        {
            var serverNode = node.SelectSingleNode("security/localServiceSettings");
            bool serverReplayDetection = true;
            if (serverNode != null)
            {
                XmlAttribute serverDetectReplaysAttribute = serverNode.Attributes != null ? serverNode.Attributes["detectReplays"] : null;
                if (serverDetectReplaysAttribute != null)
                {
                    bool.TryParse(serverDetectReplaysAttribute.Value, out serverReplayDetection);
                }
            }

            return !serverReplayDetection;
        }

        private static bool IsClientVulnerable(XmlNode node)
        {
            var clientNode = node.SelectSingleNode("security/localClientSettings");
            bool clientReplayDetection = true;
            if (clientNode != null)
            {
                XmlAttribute clientDetectReplaysAttribute = clientNode.Attributes != null ? clientNode.Attributes["detectReplays"] : null;
                if (clientDetectReplaysAttribute != null)
                {
                    bool.TryParse(clientDetectReplaysAttribute.Value, out clientReplayDetection);
                }
            }

            return !clientReplayDetection;
        }

        /// <summary>
        /// Evaluates the rule using only the XML of the config file.
        /// </summary>
        /// <param name="webConfigWrapper">
        /// The web config wrapper.
        /// </param>
        /// <param name="result">
        /// The result.
        /// </param>
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var bindingNode = webConfigWrapper.SelectNodeForPath(CustomBindingXPath);
            if (bindingNode == null)
            {
                return;
            }

            foreach (XmlNode customBinding in bindingNode.ParentNode.SelectNodes("binding"))
            {
                if (IsServerVulnerable(customBinding))
                {
                    var snippetLocal = webConfigWrapper.CreateSnippet(customBinding.InnerXml);
                    var rootFinding = CreateFinding("wcf-detect-replays", webConfigWrapper, snippetLocal);
                    result.Add(rootFinding);
                }

                if (IsClientVulnerable(customBinding))
                {
                    var originalSnippetClient = webConfigWrapper.CreateSnippet(customBinding.InnerXml);
                    var rootFindingClient = CreateFinding("wcf-detect-replays", webConfigWrapper, originalSnippetClient);

                    result.Add(rootFindingClient);
                }
            }
        }
        #endregion Methods
#endif
    }
}
