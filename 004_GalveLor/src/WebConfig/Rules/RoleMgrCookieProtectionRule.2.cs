/*
 * Reports a role manager cookie that is not fully protected. Evaluate applies only to the
 * application root file, while EvaluateWithOnlyXml reads the cookieProtection attribute from the
 * parsed roleManager node.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    class RoleMgrCookieProtectionRule : BaseWebConfigRule
    {
        public RoleMgrCookieProtectionRule() : base("role-manager-protection") { }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (webConfigWrapper.IsApplicationRootWebConfig())
            {
                RoleManagerSection roleManSection = webConfigWrapper.GetRoleManagerSection();
                // Both conditions are needed: the effective protection must be something other
                // than All, and the wrapper's raw-XML check must find cookieProtection not set to
                // "all".
                if (roleManSection.CookieProtection != System.Web.Security.CookieProtection.All && webConfigWrapper.VerifyAttributeValueIsNot(roleManSection.SectionInformation.GetRawXml(), "cookieProtection", "all"))
                {
                    string snippet = webConfigWrapper.CreateSnippet(roleManSection.SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("role-manager-protection", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var roleMgrNode = webConfigWrapper.GetNodeForSection(SectionName.RoleManager);
            var protectionAttr = roleMgrNode.Attributes["cookieProtection"];
            // Any present value other than exactly "All" is reported; a missing attribute is not.
            // This path does not check for the root file.
            if (protectionAttr != null && protectionAttr.Value != "All")
            {
                string snippet = roleMgrNode.InnerXml; // node is already a snippet
                FindingDTM finding = BaseWebConfigRule.CreateFinding("role-manager-protection", webConfigWrapper, snippet);
                result.Add(finding);
            }
        }
    }
}
