/*
 * Reports custom errors switched off. Evaluate reads the effective customErrors mode and, when it
 * is Off, checks the section's raw XML for mode="Off" before adding a finding with a snippet.
 * EvaluateWithOnlyXml checks the mode attribute on the customErrors XML node and ignores case.
 */
using System;
using System.Collections.Generic;
using System.Web.Configuration;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utils;

namespace GalveLor.WebConfig.Rules
{
    public class CustomErrorsRule : BaseWebConfigRule
    {
        public CustomErrorsRule() : base("custom-errors-off") { }

        public override bool AppliesToLocations()
        {
            return true;
        }
        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var customErrorsSection = webConfigWrapper.GetCustomErrorsSection();
            var mode = customErrorsSection.Mode;
            // CustomErrorsMode also has On and RemoteOnly; only Off goes on to the raw-XML
            // confirmation.
            if (mode == CustomErrorsMode.Off)
            {
                var configFileText = webConfigWrapper.CreateSnippet(customErrorsSection.SectionInformation.GetRawXml());
                if (webConfigWrapper.VerifyAttributeValue(customErrorsSection.SectionInformation.GetRawXml(), "mode", "Off"))
                {
                    result.Add(CreateFinding("custom-errors-off", webConfigWrapper, configFileText));
                }
            }
        }
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var node = webConfigWrapper.GetNodeForSection(SectionName.CustomErrors);
            var attrNode = node.Attributes["mode"];
            if (attrNode != null)
            {
                // Unlike most XML checks in these rules, this one ignores case, so "off", "Off"
                // and "OFF" are all reported.
                if (string.Equals(attrNode.Value, "off", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(CreateFinding("custom-errors-off", webConfigWrapper, node.InnerXml));
                }
            }
        }
    }
}
