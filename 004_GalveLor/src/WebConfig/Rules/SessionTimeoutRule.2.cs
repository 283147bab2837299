/*
 * Flags session and forms authentication timeouts longer than 30 minutes. Evaluate acts only on
 * the application root file. It needs the parsed timeout to exceed the threshold and a second
 * check on the file to pass before it adds a finding tagged with its section. EvaluateWithOnlyXml
 * parses the sessionState timeout attribute as whole minutes.
 */
using System;
using System.Collections.Generic;
using System.Web.Configuration;
using System.Xml;
using DalteNo.TeamServerMessages.Finding;

namespace GalveLor.WebConfig.Rules
{
    internal class SessionTimeoutRule : BaseWebConfigRule
    {
        /// <summary>
        /// Thirty minutes; the parsed path compares TimeSpan values against it, while the XML-only
        /// path compares against its Minutes component, which is 30.
        /// </summary>
        private static TimeSpan SessionTimeoutThreshold = new TimeSpan(0, 30, 0);

        public SessionTimeoutRule()
            : base("session-timeout")
        {
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (webConfigWrapper.IsApplicationRootWebConfig())
            {
                SessionStateSection sessionConfig = webConfigWrapper.GetSessionStateSection();
                if (sessionConfig.Timeout > SessionTimeoutThreshold &&
                    webConfigWrapper.VerifyAttributeValueIsGreaterThan(sessionConfig.SectionInformation.GetRawXml(), 30, "timeout"))
                {
                    string snippet = webConfigWrapper.CreateSnippet(sessionConfig.SectionInformation.GetRawXml());
                    var finding = CreateFinding("session-timeout", webConfigWrapper, snippet);
                    finding.Properties.Add("section", "sessionState");
                    result.Add(finding);
                }

                // The same threshold is applied to forms authentication, gated on the FormsAuth
                // node being found by a file read.
                if (webConfigWrapper.GetFormsConfiguration().Timeout > SessionTimeoutThreshold &&
                    webConfigWrapper.VerifyHasNodeByFileRead(SectionName.FormsAuth))
                {
                    string snippet = webConfigWrapper.CreateSnippet(webConfigWrapper.GetAuthenticationSection().SectionInformation.GetRawXml());
                    var finding = CreateFinding("session-timeout", webConfigWrapper, snippet);
                    finding.Properties.Add("section", "forms");
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            XmlNode sessionStateNode = webConfigWrapper.GetNodeForSection(SectionName.SessionState);

            XmlAttribute timeoutAttribute = sessionStateNode.Attributes["timeout"];
            int timeout;
            // Worked case: timeout="45" parses to 45, and 45 > 30, so a finding is added; "30", a
            // missing attribute or a non-integer value adds none. This finding gets no section
            // property.
            if (timeoutAttribute != null && int.TryParse(timeoutAttribute.Value, out timeout) && timeout > SessionTimeoutThreshold.Minutes)
            {
                result.Add(CreateFinding("session-timeout", webConfigWrapper, sessionStateNode.InnerXml));
            }
        }

    }
}
