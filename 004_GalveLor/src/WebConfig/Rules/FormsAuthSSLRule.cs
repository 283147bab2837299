/*
 * Reports forms authentication that does not require SSL for its cookie. Evaluate acts only on the
 * application-root file in Forms mode. It reads the effective RequireSSL and reports when that is
 * not true and the file contains a forms element. EvaluateWithOnlyXml reports only when the forms
 * XML node sets requireSSL to the exact text false.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utils;

namespace GalveLor.WebConfig.Rules
{
    public class FormsAuthSSLRule : BaseWebConfigRule
    {
        public FormsAuthSSLRule() : base("forms-auth-ssl") { }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (webConfigWrapper.IsApplicationRootWebConfig())
            {
                var authenticationMode = webConfigWrapper.GetAuthenticationSection().Mode;
                if (authenticationMode == System.Web.Configuration.AuthenticationMode.Forms)
                {
                    var requireSSL = webConfigWrapper.GetFormsConfiguration().RequireSSL;
                    // This route needs only a forms element in the file, not the attribute itself.
                    // A forms element that omits requireSSL is still reported when the effective
                    // value is false.
                    if (requireSSL != true)
                    {
                        if (webConfigWrapper.VerifyHasNodeByFileRead(SectionName.FormsAuth)) // avoid implicit attribute values
                        {
                            var configFileText = webConfigWrapper.CreateSnippet(webConfigWrapper.GetAuthenticationSection().SectionInformation.GetRawXml());
                            result.Add(CreateFinding("forms-auth-ssl", webConfigWrapper, configFileText));
                        }
                    }
                }
            }
        }
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var node = webConfigWrapper.GetNodeForSection(SectionName.FormsAuth);
            var attrNode = node.Attributes["requireSSL"];
            // The XML route is narrower: the attribute must be present, so a forms node without
            // requireSSL is not reported.
            if (attrNode != null)
            {
                if (attrNode.Value == "false")
                {
                    result.Add(CreateFinding("forms-auth-ssl", webConfigWrapper, node.InnerXml));
                }
            }
        }
    }
}
