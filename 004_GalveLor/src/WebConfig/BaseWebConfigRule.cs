using DalteNo.Logs;
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;

namespace GalveLor.WebConfig
{
    /// <summary>
    /// Rules process a web.config file from the application being analyzed.
    /// These rules follow the active .NET security configuration rules, and in doing so
    /// mimic the .NET "IsSecure" dotdashery from the scanners.
    /// </summary>
    public abstract class BaseWebConfigRule
    {
        /// <summary>
        /// This method takes an entire WebConfigWrapper and evaluates all of the security-focused config properties by the derived class.
        /// </summary>
        public abstract void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result);

        /// <summary>
        /// Fallback used when Evaluate fails with a ConfigurationErrorsException; it should read
        /// the raw XML instead of the parsed configuration.
        /// </summary>
        public abstract void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result);

        protected BaseWebConfigRule(string name)
        {
            Name = name;
        }

        #region Properties

        public string Name { get; private set; }
        #endregion properties

        #region Methods

        /// <summary>
        /// If a rule must be location-aware, it should override this and return true.
        /// Rules will only evaluate location nodes if they have this override.
        /// </summary>
        public virtual bool AppliesToLocations()
        {
            return false;
        }

        /// <summary>
        /// The "path" property always uses backslashes; location configs also get "locationPath".
        /// </summary>
        public static FindingDTM CreateFinding(string ruleId, WebConfigWrapper webConfig, string xmlSnippet)
        {
            FindingDTM finding = new FindingDTM
            {
                RuleId = ruleId,
                Properties = new Dictionary<string, string> { { "path", webConfig.GetVirtualFilePath().Replace("/", "\\") } }
            };

            if (webConfig.IsLocationWebConfig())
            {
                var locationPath = webConfig.GetLocationPath();
                finding.Properties.Add("locationPath", locationPath);
            }

            var traceMessage = string.IsNullOrEmpty(webConfig.GetLocationPath()) ?
                                 webConfig.GetVirtualFilePath() : "location: " + webConfig.GetLocationPath();

            if (!string.IsNullOrEmpty(xmlSnippet))
            {
                // Masking happens here, so rules may pass raw XML snippets, and the logged snippet
                // is already masked.
                var snippet = SnippetUtil.RemoveSensitiveData(xmlSnippet);
                finding.Properties.Add("snippet", snippet);
                Logging.LogDebug(() => $"Web.Config Trace Found. Rule: {ruleId} in {traceMessage}. Snippet: {snippet}");
            }
            else
            {
                Logging.LogDebug(() => $"Web.Config Trace Found. Rule: {ruleId} in {traceMessage}. Snippet: NULL");
            }

            return finding;
        }
        #endregion methods
    }
}
