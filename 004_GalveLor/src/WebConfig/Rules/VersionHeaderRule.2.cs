/*
 * Flags configurations that send the ASP.NET version header. Evaluate relies on the parsed
 * httpRuntime section alone, on the application root file. EvaluateWithOnlyXml reads the
 * enableVersionHeader attribute and returns early when no httpRuntime node exists.
 */
using System.Collections.Generic;
using System.Web.Configuration;
using System.Xml;
using DalteNo.TeamServerMessages.Finding;

namespace GalveLor.WebConfig.Rules
{
    internal class VersionHeaderRule : BaseWebConfigRule
    {
        public VersionHeaderRule()
            : base("version-header-enabled")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            HttpRuntimeSection httpRuntimeConfig = webConfigWrapper.GetHttpRuntimeSection();
            // No raw-XML confirmation is made here; the effective EnableVersionHeader value
            // decides.
            if (webConfigWrapper.IsApplicationRootWebConfig() && httpRuntimeConfig.EnableVersionHeader)
            {
                string snippet = webConfigWrapper.CreateSnippet(httpRuntimeConfig.SectionInformation.GetRawXml());
                result.Add(CreateFinding("version-header-enabled", webConfigWrapper, snippet));
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            XmlNode httpRuntimeNode = webConfigWrapper.GetNodeForSection(SectionName.HttpRuntime);
            if (httpRuntimeNode == null)
            {
                return;
            }

            XmlAttribute enableVersionHeader = httpRuntimeNode.Attributes["enableVersionHeader"];
            // Only the exact lowercase string true matches; True or a missing attribute adds
            // nothing.
            if (enableVersionHeader != null && enableVersionHeader.Value == "true")
            {
                result.Add(CreateFinding("version-header-enabled", webConfigWrapper, httpRuntimeNode.InnerXml));
            }
        }
    }
}
