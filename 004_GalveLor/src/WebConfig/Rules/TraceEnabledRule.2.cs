/*
 * Flags tracing that is enabled and not limited to local requests. Evaluate acts only on the
 * application root file. It needs both the parsed trace section and its raw XML to show enabled
 * true and localOnly false. EvaluateWithOnlyXml checks the same two attributes on the trace node.
 */
using System.Collections.Generic;
using System.Web.Configuration;
using System.Xml;
using DalteNo.TeamServerMessages.Finding;

namespace GalveLor.WebConfig.Rules
{
    public class TraceEnabledRule : BaseWebConfigRule
    {
        public TraceEnabledRule()
            : base("trace-enabled")
        {
        }
        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (webConfigWrapper.IsApplicationRootWebConfig())
            {
                TraceSection traceConfig = webConfigWrapper.GetTraceSection();

                // All four conditions must hold; the raw section XML is handed to the wrapper once
                // for each attribute being checked.
                if (traceConfig.Enabled && !traceConfig.LocalOnly &&
                    webConfigWrapper.VerifyAttributeValue(traceConfig.SectionInformation.GetRawXml(), "enabled", "true") &&
                    webConfigWrapper.VerifyAttributeValue(traceConfig.SectionInformation.GetRawXml(), "localOnly", "false"))
                {
                    string snippet = webConfigWrapper.CreateSnippet(traceConfig.SectionInformation.GetRawXml());
                    var finding = CreateFinding("trace-enabled", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            XmlNode traceNode = webConfigWrapper.GetNodeForSection(SectionName.Trace);

            XmlAttribute enabledAttribute = traceNode.Attributes["enabled"];
            XmlAttribute localOnlyAttribute = traceNode.Attributes["localOnly"];

            // Both attributes must be present and match exactly, case included; a missing
            // localOnly means no finding.
            if (enabledAttribute != null && enabledAttribute.Value == "true" && localOnlyAttribute != null && localOnlyAttribute.Value == "false")
            {
                result.Add(CreateFinding("trace-enabled", webConfigWrapper, traceNode.InnerXml));
            }
        }
    }
}
