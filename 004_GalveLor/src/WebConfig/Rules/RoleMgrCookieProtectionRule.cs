/*
 * Reports a role manager whose cookie protection is anything other than All. Evaluate acts only on
 * the application-root file and reads the effective CookieProtection. It reports when that is not
 * All and the section's raw XML holds a cookieProtection value other than all. EvaluateWithOnlyXml
 * checks the cookieProtection attribute on the roleManager XML node.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utils;

namespace GalveLor.WebConfig.Rules
{
    public class RoleMgrCookieProtectionRule : BaseWebConfigRule
    {
        public RoleMgrCookieProtectionRule() : base("role-manager-protection") { }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            // The rule does not override AppliesToLocations, and this check limits Evaluate
            // further to the application-root file.
            if (webConfigWrapper.IsApplicationRootWebConfig())
            {
                var roleManagerSection = webConfigWrapper.GetRoleManagerSection();
                var protection = roleManagerSection.CookieProtection;
                if (protection != System.Web.Security.CookieProtection.All)
                {
                    // VerifyAttributeValueIsNot runs only after the effective value has already
                    // failed the All test.
                    if (webConfigWrapper.VerifyAttributeValueIsNot(roleManagerSection.SectionInformation.GetRawXml(), "cookieProtection", "all"))
                    {
                        var configFileText = webConfigWrapper.CreateSnippet(roleManagerSection.SectionInformation.GetRawXml());
                        result.Add(CreateFinding("role-manager-protection", webConfigWrapper, configFileText));
                    }
                }
            }
        }
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var node = webConfigWrapper.GetNodeForSection(SectionName.RoleManager);
            var attrNode = node.Attributes["cookieProtection"];
            // A missing attribute gives no finding. The comparison with "All" is exact and
            // case-sensitive, so any other text is reported.
            if (attrNode != null && attrNode.Value != "All")
            {
                result.Add(CreateFinding("role-manager-protection", webConfigWrapper, node.InnerXml));
            }
        }
    }
}
