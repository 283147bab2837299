/*
 * Reports a finding when the httpRuntime section turns off sending of the Cache-Control header.
 * Evaluate works from the loaded section and EvaluateWithOnlyXml from the parsed httpRuntime node.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    class CacheControlHeaderRule : BaseWebConfigRule
    {
        public CacheControlHeaderRule() : base("cache-control-disabled")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            HttpRuntimeSection httpRuntimeSection = webConfigWrapper.GetHttpRuntimeSection();
            // The effective value may come from defaults or inherited files. A finding therefore
            // also needs the wrapper's raw-XML check that sendCacheControlHeader is not "true" in
            // this section.
            if (!httpRuntimeSection.SendCacheControlHeader)
            {
                if (webConfigWrapper.VerifyAttributeValueIsNot(httpRuntimeSection.SectionInformation.GetRawXml(), "sendCacheControlHeader", "true"))
                {
                    string snippet = webConfigWrapper.CreateSnippet(httpRuntimeSection.SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("cache-control-disabled", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var httpRuntimeNode = webConfigWrapper.GetNodeForSection(SectionName.HttpRuntime);
            // With no httpRuntime node there is nothing to inspect.
            if (httpRuntimeNode == null)
            {
                return;
            }
            var sendCacheControlHeaderAttr = httpRuntimeNode.Attributes["sendCacheControlHeader"];
            // Only an attribute whose value is exactly "false" (case-sensitive) is reported; a
            // missing attribute produces no finding.
            if (sendCacheControlHeaderAttr != null && sendCacheControlHeaderAttr.Value == "false")
            {
                string snippet = httpRuntimeNode.InnerXml; // node is already a snippet
                FindingDTM finding = BaseWebConfigRule.CreateFinding("cache-control-disabled", webConfigWrapper, snippet);
                result.Add(finding);
            }
        }
    }
}
