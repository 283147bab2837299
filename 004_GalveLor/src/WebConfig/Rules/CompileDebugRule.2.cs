/*
 * Reports a finding when compilation debug mode is on. Evaluate checks the loaded compilation
 * section, and EvaluateWithOnlyXml checks the parsed compilation node's attribute.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    class CompileDebugRule : BaseWebConfigRule
    {
        public CompileDebugRule() : base("compilation-debug")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            CompilationSection compilationSection = webConfigWrapper.GetCompilationSection();
            // The effective Debug value has to be backed by debug="true" in this section's raw XML
            // before a finding is added.
            if (compilationSection.Debug)
            {
                if (webConfigWrapper.VerifyAttributeValue(compilationSection.SectionInformation.GetRawXml(), "debug", "true"))
                {
                    string snippet = webConfigWrapper.CreateSnippet(compilationSection.SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("compilation-debug", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var compilationNode = webConfigWrapper.GetNodeForSection(SectionName.Compilation);
            var debugAttr = compilationNode.Attributes["debug"];
            // Only an attribute equal to "true" in an exact, case-sensitive comparison is
            // reported; without the attribute there is no finding.
            if (debugAttr != null && debugAttr.Value == "true")
            {
                string snippet = compilationNode.InnerXml; // node is already a snippet
                FindingDTM finding = BaseWebConfigRule.CreateFinding("compilation-debug", webConfigWrapper, snippet);
                result.Add(finding);
            }
        }
    }
}
