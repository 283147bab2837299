/*
 * Reports httpRuntime settings that turn off the Cache-Control header, under the finding name
 * "cache-control-disabled". Evaluate needs both the effective SendCacheControlHeader to be false
 * and this level's own raw XML to set the attribute to something other than "true", ignoring case,
 * so a value inherited from a parent gives no finding here.
 */
using System.Collections.Generic;

namespace GalveLor.WebConfig.Rules
{
    using Common.TeamServerMessages.Finding;

    public class CacheControlHeaderRule : BaseWebConfigRule
    {
        public CacheControlHeaderRule()
            : base("cache-control-disabled")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var httpRuntime = webConfigWrapper.GetHttpRuntimeSection();

            if(!httpRuntime.SendCacheControlHeader)
            {
                if(webConfigWrapper.VerifyAttributeValueIsNot(httpRuntime.SectionInformation.GetRawXml(), "sendCacheControlHeader", "true"))
                {
                    var snippet = webConfigWrapper.CreateSnippet(httpRuntime.SectionInformation.GetRawXml());
                    var finding = CreateFinding("cache-control-disabled", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        /// <summary>
        /// Reads the file's first httpRuntime element and reports only when the attribute is
        /// exactly "false"; this comparison is case-sensitive, unlike the ignore-case test in
        /// Evaluate, and the finding carries the element's inner XML.
        /// </summary>
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var httpRuntime = webConfigWrapper.GetNodeForSection(SectionName.HttpRuntime);

            if (httpRuntime != null)
            {
                var sendCacheControlHeader = httpRuntime.Attributes["sendCacheControlHeader"];
                if (sendCacheControlHeader != null)
                {
                    if(sendCacheControlHeader.Value == "false")
                    {
                        var finding = CreateFinding("cache-control-disabled", webConfigWrapper, httpRuntime.InnerXml);
                        result.Add(finding);
                    }
                }
            }
        }
    }
}
