using DalteNo.TeamServerMessages.Finding;
using DalteNo.Logs;
using DalteNo.Utilities;
using System.Collections.Generic;

namespace GalveLor.WebConfig
{
    public abstract class BaseWebConfigRule
    {
        protected BaseWebConfigRule(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public virtual bool AppliesToLocations()
        {
            return false;
        }

        public abstract void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result);

        public abstract void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result);

        public static FindingDTM CreateFinding(string ruleId, WebConfigWrapper webConfig, string xmlSnippet)
        {
            var finding = new FindingDTM { RuleId = ruleId };

            // Forward slashes become backslashes so paths are reported in one form.
            var convertedPath = webConfig.GetVirtualFilePath().Replace("/", "\\");
            finding.Properties = new Dictionary<string, string>
            {
                {"path", convertedPath}
            };
            // Findings from a location section carry its path so they can be told apart from the
            // file's top-level settings.
            if (webConfig.IsLocationWebConfig())
            {
                var locationPath = webConfig.GetLocationPath();
                finding.Properties.Add("locationPath", locationPath);
            }

            if (!string.IsNullOrEmpty(xmlSnippet))
            {
                var snippet = SnippetUtil.RemoveSensitiveData(xmlSnippet);
                finding.Properties.Add("snippet", snippet);
                // The log shows the masked snippet, never the raw one.
                Logging.LogDebug("Web.Config Trace Found. Rule: {0} in {1}. Snippet: {2}", ruleId,
                    string.IsNullOrEmpty(webConfig.GetLocationPath())
                        ? webConfig.GetVirtualFilePath()
                        : "location: " + webConfig.GetLocationPath(), snippet);
            }
            else
            {
                Logging.LogDebug("Web.Config Trace Found. Rule: {0} in {1}. Snippet: {2}", ruleId,
                   string.IsNullOrEmpty(webConfig.GetLocationPath())
                       ? webConfig.GetVirtualFilePath()
                       : "location: " + webConfig.GetLocationPath(), "NULL");
            }

            return finding;
        }
    }
}
