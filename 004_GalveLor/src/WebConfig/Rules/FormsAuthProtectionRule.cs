/*
 * Reports forms authentication whose cookie protection is anything other than All. Evaluate acts
 * only on the application-root file in Forms mode: it reads the effective protection level, and
 * reports only when the file itself contains a forms element. EvaluateWithOnlyXml reports when the
 * forms XML node carries a protection attribute whose text is not All.
 */
using System.Collections.Generic;
using System.Web.Configuration;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utils;

namespace GalveLor.WebConfig.Rules
{
    public class FormsAuthProtectionRule : BaseWebConfigRule
    {
        public FormsAuthProtectionRule() : base("forms-auth-protection") { }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (webConfigWrapper.IsApplicationRootWebConfig())
            {
                var authenticationMode = webConfigWrapper.GetAuthenticationSection().Mode;
                if (authenticationMode == AuthenticationMode.Forms) // Form authentication
                {
                    var protection = webConfigWrapper.GetFormsConfiguration().Protection;
                    // Any other FormsProtectionEnum value, for example None or Validation, passes
                    // this test.
                    if (protection != FormsProtectionEnum.All)
                    {
                        if (webConfigWrapper.VerifyHasNodeByFileRead(SectionName.FormsAuth)) // avoid implicit attribute values
                        {
                            // The snippet is cut from the whole authentication section, which
                            // encloses the forms element.
                            var configFileText = webConfigWrapper.CreateSnippet(webConfigWrapper.GetAuthenticationSection().SectionInformation.GetRawXml());
                            result.Add(CreateFinding("forms-auth-protection", webConfigWrapper, configFileText));
                        }
                    }
                }
            }
        }
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var node = webConfigWrapper.GetNodeForSection(SectionName.FormsAuth);
            var attrNode = node.Attributes["protection"];
            // A missing protection attribute produces no finding. The value is compared
            // case-sensitively with "All", so any other text is reported.
            if (attrNode != null && attrNode.Value != "All")
            {
                result.Add(CreateFinding("forms-auth-protection", webConfigWrapper, node.InnerXml));
            }
        }
    }
}
