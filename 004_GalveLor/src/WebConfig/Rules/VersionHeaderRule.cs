/*
 * Reports an httpRuntime configuration that sends the ASP.NET version header, under id
 * "version-header-enabled". The rule also applies to location elements. Evaluate reads the parsed
 * HttpRuntimeSection, and EvaluateWithOnlyXml reads the enableVersionHeader attribute from the raw
 * node.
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
    public class VersionHeaderRule : BaseWebConfigRule
    {
        public VersionHeaderRule() : base("version-header-enabled")
        {
        }

        public override bool AppliesToLocations()
        {
            // returns true if this rule also applies to locations inside the web.config
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
			var section = webConfigWrapper.GetHttpRuntimeSection();

			// The section is fetched before the root-config test, but only a root config can
			// produce a finding. No raw-XML verification is done here. Because EnableVersionHeader
			// defaults to true, a root config that never sets the attribute can still be reported.
			if (webConfigWrapper.IsApplicationRootWebConfig() &&
				section.EnableVersionHeader)
			{
                var snippet = webConfigWrapper.CreateSnippet(section.SectionInformation.GetRawXml());
                FindingDTM finding = CreateFinding("version-header-enabled", webConfigWrapper, snippet);
                result.Add(finding);
			}
		}

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var attributes = webConfigWrapper.GetNodeForSection(SectionName.HttpRuntime);

            var alwaysUsePathAttribute = attributes.Attributes["enableVersionHeader"];
            // This variable holds the enableVersionHeader attribute. Only the exact text "true"
            // adds a finding, and a missing attribute adds nothing.
            if (alwaysUsePathAttribute != null && alwaysUsePathAttribute.Value == "true")
            {
                FindingDTM finding = CreateFinding("version-header-enabled", webConfigWrapper, attributes.InnerXml);
                result.Add(finding);
            }
        }
	}
}
