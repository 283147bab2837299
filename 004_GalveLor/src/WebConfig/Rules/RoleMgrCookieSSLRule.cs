/*
 * Flags a role manager whose cookies are not required to travel over SSL by adding one finding
 * with id "role-manager-ssl" to the caller's list. Evaluate works from the parsed
 * RoleManagerSection and runs only for an application-root config. EvaluateWithOnlyXml reads the
 * cookieRequireSSL attribute from the raw section node.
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
    public class RoleMgrCookieSSLRule : BaseWebConfigRule
    {
        public RoleMgrCookieSSLRule() : base("role-manager-ssl")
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
				RoleManagerSection section = webConfigWrapper.GetRoleManagerSection();

				// The parsed flag is not enough on its own. VerifyHasNode must also accept the
				// section's raw XML, so the finding is tied to markup found in the file.
				if (!section.CookieRequireSSL &&
                    webConfigWrapper.VerifyHasNode(section.SectionInformation.GetRawXml()))
				{
                    var snippet = webConfigWrapper.CreateSnippet(section.SectionInformation.GetRawXml());
                    FindingDTM finding = CreateFinding("role-manager-ssl", webConfigWrapper, snippet);
                    result.Add(finding);
				}
			}
		}

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var attributes = webConfigWrapper.GetNodeForSection(SectionName.RoleManager);

            var alwaysUsePathAttribute = attributes.Attributes["cookieRequireSSL"];
            // The == comparison is ordinal and case-sensitive. Only the exact text "false"
            // matches, so a missing attribute or a value such as "False" adds no finding.
            if (alwaysUsePathAttribute != null && alwaysUsePathAttribute.Value == "false")
            {
                FindingDTM finding = CreateFinding("role-manager-ssl", webConfigWrapper, attributes.InnerXml);
                result.Add(finding);
            }
        }
	}
}
