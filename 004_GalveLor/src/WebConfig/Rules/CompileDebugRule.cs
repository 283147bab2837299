/*
 * Reports compilation running in debug mode, using two routes like the other rules here. Evaluate
 * takes the effective compilation section and confirms in its raw XML that debug is written as
 * true. EvaluateWithOnlyXml reads the debug attribute straight off the compilation XML node.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utils;

namespace GalveLor.WebConfig.Rules
{
    public class CompileDebugRule : BaseWebConfigRule
    {
        public CompileDebugRule() : base("compilation-debug") { }

        public override bool AppliesToLocations()
        {
            return true;
        }
        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var compilationSection = webConfigWrapper.GetCompilationSection();
            // Debug can be true through inheritance. VerifyAttributeValue keeps the finding to a
            // section whose own XML says debug="true".
            if (compilationSection.Debug)
            {
                var configFileText = webConfigWrapper.CreateSnippet(compilationSection.SectionInformation.GetRawXml());
                if (webConfigWrapper.VerifyAttributeValue(compilationSection.SectionInformation.GetRawXml(), "debug", "true"))
                {
                    result.Add(CreateFinding("compilation-debug", webConfigWrapper, configFileText));
                }
            }
        }
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var node = webConfigWrapper.GetNodeForSection(SectionName.Compilation);
            var attrNode = node.Attributes["debug"];
            if (attrNode != null)
            {
                // Only the exact text "true" counts; "True" or a missing attribute gives no
                // finding.
                if (attrNode.Value == "true")
                {
                    result.Add(CreateFinding("compilation-debug", webConfigWrapper, node.InnerXml));
                }
            }
        }
    }
}
