/*
 * Reports session lifetimes longer than thirty minutes under id "session-timeout". Evaluate runs
 * only for an application-root config. It checks the session state timeout and the forms
 * authentication timeout separately and tags each finding with a "section" property.
 * EvaluateWithOnlyXml parses the sessionState timeout attribute as a whole number of minutes, and
 * its finding carries no "section" property.
 */
using System.Collections.Generic;
using System;
using System.Web.Configuration;

using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Resources.Scoring;

namespace GalveLor.WebConfig.Rules
{
    /// <summary>
    /// WARNING: DO NOT RERUN RuleGenerator.exe ON THIS FILE
    /// </summary>
    public class SessionTimeoutRule : BaseWebConfigRule
    {
        public SessionTimeoutRule() : base("session-timeout")
        {
        }

        /// <summary>
        /// This is the shared threshold for both evaluation paths. It is static and not readonly,
        /// so every instance sees the same value.
        /// </summary>
        private static TimeSpan TimeoutThirtyMinutes = new TimeSpan(0, 30, 0);

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            if (!webConfigWrapper.IsApplicationRootWebConfig())
            {
                return;
            }
            else
            {
                var section = webConfigWrapper.GetSessionStateSection();

                string snippet;
                FindingDTM finding;

                // The comparison is strictly greater, so a timeout of exactly 30 minutes is not
                // reported. The raw-XML check is given the same limit of 30 for the "timeout"
                // attribute.
                if (section.Timeout > TimeoutThirtyMinutes &&
					webConfigWrapper.VerifyAttributeValueIsGreaterThan(section.SectionInformation.GetRawXml(), 30, "timeout"))
                {
                    snippet = webConfigWrapper.CreateSnippet(section.SectionInformation.GetRawXml());
                    finding = CreateFinding("session-timeout", webConfigWrapper, snippet);
                    finding.Properties.Add("section", "sessionState");
                    result.Add(finding);
                }

                // The forms timeout is checked even when the session-state check already added a
                // finding, so one config can yield two findings.
                if (webConfigWrapper.GetFormsConfiguration().Timeout > TimeoutThirtyMinutes &&
                    webConfigWrapper.VerifyHasNodeByFileRead(SectionName.FormsAuth))
                {
                    // The snippet comes from the authentication section's raw XML because the
                    // forms timeout is read through that section.
                    snippet = webConfigWrapper.CreateSnippet(webConfigWrapper.GetAuthenticationSection().SectionInformation.GetRawXml());
                    finding = CreateFinding("session-timeout", webConfigWrapper, snippet);
                    finding.Properties.Add("section", "forms");
                    result.Add(finding);
                }
            }
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var attributes = webConfigWrapper.GetNodeForSection(SectionName.SessionState);

            var timeoutAttribute = attributes.Attributes["timeout"];
            if (timeoutAttribute != null)
            {
                int sessionTimeout;
                // TimeoutThirtyMinutes.Minutes is the minutes component, which is 30 here. For
                // example, "45" parses to 45, which is greater than 30, so a finding is added.
                // "30" and a non-numeric value such as "abc" add nothing.
                if (Int32.TryParse(timeoutAttribute.Value, out sessionTimeout) &&
                    sessionTimeout > TimeoutThirtyMinutes.Minutes)
                {
                    FindingDTM finding = CreateFinding("session-timeout", webConfigWrapper, attributes.InnerXml);
                    result.Add(finding);
                }
            }

            // forms.timeout unavailable as an unparsed field using XML.
        }
	}
}
