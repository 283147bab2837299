/*
 * Reports ASP.NET tracing that is switched on and also visible to remote clients, under id
 * "trace-enabled". Evaluate runs only for an application-root config and requires the parsed
 * values and the literal attributes to agree. EvaluateWithOnlyXml reads both attributes straight
 * from the raw trace node.
 */
using System.Collections.Generic;
using System.Web.Configuration;

using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Resources.Scoring;

namespace GalveLor.WebConfig.Rules
{
    /// <summary>
    /// WARNING: DO NOT RERUN RuleGenerator.exe ON THIS FILE
    /// </summary>
    public class TraceEnabledRule : BaseWebConfigRule
    {
        public TraceEnabledRule() : base("trace-enabled")
        {
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (!webConfigWrapper.IsApplicationRootWebConfig())
            {
                return;
            }
            else
            {
                TraceSection section = webConfigWrapper.GetTraceSection();

                // All four conditions must hold. Tracing must be enabled and not local-only in the
                // parsed section, and the raw XML must spell out both enabled="true" and
                // localOnly="false". Because localOnly defaults to true, a section that sets only
                // enabled="true" is not reported.
                if (section.Enabled &&
                    !section.LocalOnly &&
                    webConfigWrapper.VerifyAttributeValue(section.SectionInformation.GetRawXml(), "enabled", "true") &&
                    webConfigWrapper.VerifyAttributeValue(section.SectionInformation.GetRawXml(), "localOnly", "false"))
                {
                    var snippet = webConfigWrapper.CreateSnippet(section.SectionInformation.GetRawXml());
                    FindingDTM finding = CreateFinding("trace-enabled", webConfigWrapper, snippet);
                    result.Add(finding);
                }

            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var attributes = webConfigWrapper.GetNodeForSection(SectionName.Trace);

            var enabledAttribute = attributes.Attributes["enabled"];
            var localOnlyAttribute = attributes.Attributes["localOnly"];

            // Both attributes must be present with these exact lowercase values. If either one is
            // missing, no finding is added, even when the other matches.
            if (enabledAttribute != null &&
                enabledAttribute.Value == "true" &&
                localOnlyAttribute != null &&
                localOnlyAttribute.Value == "false")
            {
                FindingDTM finding = CreateFinding("trace-enabled", webConfigWrapper, attributes.InnerXml);
                result.Add(finding);
            }
        }
	}
}
