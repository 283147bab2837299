/*
 * Reports a role manager cookie that does not require SSL. Evaluate applies only to the
 * application root file, and EvaluateWithOnlyXml reads the attribute on the parsed roleManager
 * node.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    class RoleMgrCookieSSLRule : BaseWebConfigRule
    {
        public RoleMgrCookieSSLRule() : base("role-manager-ssl") { }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (webConfigWrapper.IsApplicationRootWebConfig())
            {
                RoleManagerSection roleManSection = webConfigWrapper.GetRoleManagerSection();
                // Only the presence of the node is confirmed. A roleManager element without
                // cookieRequireSSL is reported whenever the effective value is false, which is its
                // default.
                if (!roleManSection.CookieRequireSSL && webConfigWrapper.VerifyHasNode(roleManSection.SectionInformation.GetRawXml()))
                {
                    string snippet = webConfigWrapper.CreateSnippet(roleManSection.SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("role-manager-ssl", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var roleMgrNode = webConfigWrapper.GetNodeForSection(SectionName.RoleManager);
            var requireSSLAttr = roleMgrNode.Attributes["cookieRequireSSL"];
            // This path reports only an explicit cookieRequireSSL="false".
            if (requireSSLAttr != null && requireSSLAttr.Value == "false")
            {
                string snippet = roleMgrNode.InnerXml; // node is already a snippet
                FindingDTM finding = BaseWebConfigRule.CreateFinding("role-manager-ssl", webConfigWrapper, snippet);
                result.Add(finding);
            }
        }
    }
}
