/*
 * Reports forms authentication that allows cross-application redirects. Evaluate acts only on the
 * application-root file in Forms mode, and requires both an effective EnableCrossAppRedirects of
 * true and the attribute written as true in this file's forms element. EvaluateWithOnlyXml reads
 * that attribute from the forms XML node.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utils;

namespace GalveLor.WebConfig.Rules
{
    public class FormsAuthRedirectRule : BaseWebConfigRule
    {
        public FormsAuthRedirectRule() : base("forms-auth-redirect") { }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (webConfigWrapper.IsApplicationRootWebConfig())
            {
                var authenticationMode = webConfigWrapper.GetAuthenticationSection().Mode;
                if (authenticationMode == System.Web.Configuration.AuthenticationMode.Forms)
                {
                    var enableCrossAppRedirects = webConfigWrapper.GetFormsConfiguration().EnableCrossAppRedirects;
                    // A true effective value may be inherited. The file read below reports only
                    // when the forms element here sets enableCrossAppRedirects="true" itself.
                    if (enableCrossAppRedirects == true)
                    {
                        if (webConfigWrapper.VerifyAttributeValueByFileRead(SectionName.FormsAuth, "enableCrossAppRedirects", "true")) // avoid implicit attribute values
                        {
                            // As in the other forms rules, the snippet covers the enclosing
                            // authentication section rather than just the forms element.
                            var configFileText = webConfigWrapper.CreateSnippet(webConfigWrapper.GetAuthenticationSection().SectionInformation.GetRawXml());
                            result.Add(CreateFinding("forms-auth-redirect", webConfigWrapper, configFileText));
                        }
                    }
                }
            }
        }
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var node = webConfigWrapper.GetNodeForSection(SectionName.FormsAuth);
            var attrNode = node.Attributes["enableCrossAppRedirects"];
            // The attribute must be present and exactly "true"; a missing attribute or any other
            // text gives no finding.
            if (attrNode != null && attrNode.Value == "true")
            {
                result.Add(CreateFinding("forms-auth-redirect", webConfigWrapper, node.InnerXml));
            }
        }
    }
}
