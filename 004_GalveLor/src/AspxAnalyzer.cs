/*
 * Scans one ASPX page for page-level settings that weaken request validation, event validation or
 * view state protection, or that turn on debug or trace output, and turns each hit into a finding.
 * AnalyzeFile reads the file, cuts out the first <%@ ... %> directive and passes it to six regex
 * checks, while the ValidateRequestMode check searches the whole file instead. Each check first
 * asks the shared settings whether its rule id is disabled. If the rule is enabled, the check adds
 * at most one finding to the caller's list through CreateFinding. Files without a complete
 * directive give an empty list.
 */
namespace GalveLor
{
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using DalteNo.Logs;
    using DalteNo.TeamServerMessages.Finding;

    /// <summary>
    /// Analyzes an Aspx file, looking for issues with request validation
    /// </summary>
    public class AspxAnalyzer
    {
        /// <summary>
        /// ExtractTag searches for this opening marker with ordinal comparison.
        /// </summary>
        private const string AspxDocTypeDeclaration = "<%@";
        private const string AspxDocTypeCloseDeclaration = "%>";
        /// <summary>
        /// Matching is case-sensitive and only a double-quoted "false" matches. The (\s?)+ groups
        /// allow any run of whitespace around the equals sign, so ValidateRequest = "false" also
        /// matches.
        /// </summary>
        private static Regex validateRequestFalseRegex = new Regex(@"ValidateRequest(\s?)+=(\s?)+""false""", RegexOptions.Compiled);
        /// <summary>
        /// Matches a whole prefixed control tag such as &lt;asp:Panel ...
        /// ValidateRequestMode='Disabled' ...&gt;, ignoring case and accepting either quote. The
        /// [^\&gt;]* runs keep each match inside a single tag.
        /// </summary>
        private static Regex validateRequestModeDisabledRegex = new Regex(@"<[^\s/]+:(([^\>])*)ValidateRequestMode((\s+)?)=((\s+)?)(""|')Disabled(""|')(([^\>])*)>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static Regex eventValidationFalseRegex = new Regex(@"EnableEventValidation(\s?)+=(\s?)+""false""", RegexOptions.Compiled);
        private static Regex viewStateNeverRegex = new Regex(@"ViewStateEncryptionMode(\s?)+=(\s?)+""Never""", RegexOptions.Compiled);
        private static Regex viewStateMacFalseRegex = new Regex(@"EnableViewStateMac(\s?)+=(\s?)+""false""", RegexOptions.Compiled);
        private static Regex debugTrueRegex = new Regex(@"Debug(\s?)+=(\s?)+""true""", RegexOptions.Compiled);
        private static Regex traceTrueRegex = new Regex(@"Trace(\s?)+=(\s?)+""true""", RegexOptions.Compiled);
        /// <summary>
        /// Holds the per-rule on/off switches that every check reads before matching.
        /// </summary>
        private readonly FileAnalysisSettings settings;

        public AspxAnalyzer(FileAnalysisSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Analzyes the contents of the passed in Aspx file and returns any config issues that were found.
        /// </summary>
        /// <param name="aspxPage">Aspx file to be analyzed</param>
        /// <returns>List of any config issues found with the Aspx file</returns>
        public List<FindingDTM> AnalyzeFile(FileWrapper aspxPage)
        {
            var result = new List<FindingDTM>();

            // The full text is kept because the ValidateRequestMode check looks for control tags
            // anywhere in the page, not just in the directive.
            var allFileData = aspxPage.GetFileContents();

            // extract just the first <%@ ... %> tag in the file
            var tagData = ExtractTag(allFileData);

            // An empty tag means there is no <%@, or no %> after it. In that case no check runs,
            // including the whole-file one.
            if (string.IsNullOrEmpty(tagData))
            {
                // page contents do not contain a <%@ directive
            }
            else
            {
                // The checks run in this fixed order, so their findings appear in the result list
                // in the same order.
                this.CheckDebugEnabled(aspxPage, result, tagData);
                this.CheckRequestValidationEnabled(aspxPage, result, tagData);
                this.CheckValidateRequestModeDisabled(aspxPage, result, allFileData);
                this.CheckEventValidationEnabled(aspxPage, result, tagData);
                this.CheckViewStateEncryptionDisabled(aspxPage, result, tagData);
                this.CheckViewStateMacDisabled(aspxPage, result, tagData);
                this.CheckTraceEnabled(aspxPage, result, tagData);
            }

            return result;
        }

        /// <summary>
        /// Builds a finding for the rule id with the page's virtual path under "aspx". A null or
        /// empty snippet leaves the "snippet" property out entirely.
        /// </summary>
        private static FindingDTM CreateFinding(string ruleId, string filePath, string snippet)
        {
            var finding = new FindingDTM
            {
                RuleId = ruleId
            };

            var props = new Dictionary<string, string>
            {
                { "aspx", filePath }
            };

            if (!string.IsNullOrEmpty(snippet))
            {
                // prepend a "1" to the snippet.
                // This allows the ui to start counting lines from a specific number.
                snippet = SnippetUtil.RemoveSensitiveData("1: " + snippet);
                // RemoveSensitiveData is applied to the text after the "1: " prefix is added, so
                // the stored value is the filtered prefixed string.
                props.Add("snippet", snippet);
            }

            finding.Properties = props;
            return finding;
        }

        private void CheckRequestValidationEnabled(FileWrapper aspxPage, List<FindingDTM> result, string tagData)
        {
            if (this.settings.IsRuleDisabled("request-validation-disabled"))
            {
                return;
            }

            var match = validateRequestFalseRegex.IsMatch(tagData);
            if (match)
            {
                // The snippet is the whole directive, not just the matching attribute.
                result.Add(CreateFinding("request-validation-disabled", aspxPage.GetVirtualFilePath(), tagData));
            }
        }

        private void CheckValidateRequestModeDisabled(FileWrapper aspxPage, List<FindingDTM> results, string fileContents)
        {
            if (this.settings.IsRuleDisabled("request-validation-control-disabled"))
            {
                return;
            }

            // The search covers the full file text, so matching controls anywhere in the page are
            // found.
            var matches = validateRequestModeDisabledRegex.Matches(fileContents);
            if (matches.Count > 0)
            {
                // This finding gets no snippet; the matched tags go into Evidence instead.
                var finding = CreateFinding("request-validation-control-disabled", aspxPage.GetVirtualFilePath(), null);

                var stringBuilder = new StringBuilder();
                // All matches go into one finding. For example, two matching tags give "tag1",
                // "...", "tag2", "..." on separate lines.
                foreach (Match match in matches)
                {
                    stringBuilder.AppendLine(match.Value);
                    stringBuilder.AppendLine("...");
                }

                finding.Evidence = stringBuilder.ToString();

                // The log message uses the physical path, while the finding carries the virtual
                // path.
                Logging.LogVerbose(() => "request-validation-control-disabled trace found for: " + aspxPage.GetFilePath());
                results.Add(finding);
            }
        }

        private void CheckEventValidationEnabled(FileWrapper aspxPage, List<FindingDTM> result, string tagData)
        {
            if (this.settings.IsRuleDisabled("event-validation-disabled"))
            {
                return;
            }

            var match = eventValidationFalseRegex.IsMatch(tagData);
            if (match)
            {
                result.Add(CreateFinding("event-validation-disabled", aspxPage.GetVirtualFilePath(), tagData));
            }
        }

        private void CheckViewStateEncryptionDisabled(FileWrapper aspxPage, List<FindingDTM> result, string tagData)
        {
            if (this.settings.IsRuleDisabled("viewstate-encryption-disabled"))
            {
                return;
            }

            var match = viewStateNeverRegex.IsMatch(tagData);
            if (match)
            {
                result.Add(CreateFinding("viewstate-encryption-disabled", aspxPage.GetVirtualFilePath(), tagData));
            }
        }

        private void CheckViewStateMacDisabled(FileWrapper aspxPage, List<FindingDTM> result, string tagData)
        {
            if (this.settings.IsRuleDisabled("viewstate-mac-disabled"))
            {
                return;
            }

            var match = viewStateMacFalseRegex.IsMatch(tagData);
            if (match)
            {
                result.Add(CreateFinding("viewstate-mac-disabled", aspxPage.GetVirtualFilePath(), tagData));
            }
        }

        private void CheckDebugEnabled(FileWrapper aspxPage, List<FindingDTM> result, string tagData)
        {
            if (this.settings.IsRuleDisabled("compilation-debug"))
            {
                return;
            }

            var match = debugTrueRegex.IsMatch(tagData);
            if (match)
            {
                result.Add(CreateFinding("compilation-debug", aspxPage.GetVirtualFilePath(), tagData));
            }
        }

        private void CheckTraceEnabled(FileWrapper aspxPage, List<FindingDTM> result, string tagData)
        {
            if (this.settings.IsRuleDisabled("trace-enabled-aspx"))
            {
                return;
            }

            var match = traceTrueRegex.IsMatch(tagData);
            if (match)
            {
                result.Add(CreateFinding("trace-enabled-aspx", aspxPage.GetVirtualFilePath(), tagData));
            }
        }

        /// <summary>
        /// Returns the text of the first directive, from its &lt;%@ through its %&gt;, or an empty
        /// string.
        /// </summary>
        private static string ExtractTag(string fileData)
        {
            var tagData = string.Empty;
            // find the beginning of the <%@ ... 
            var start = fileData.IndexOf(AspxDocTypeDeclaration, System.StringComparison.Ordinal);

            // find the end of the %>
            if (start >= 0)
            {
                // The search for %> starts at the opener, so any %> that appears earlier in the
                // file is ignored.
                var end = fileData.IndexOf(AspxDocTypeCloseDeclaration, start, System.StringComparison.Ordinal);

                // if no <%@ was found, return String.Empty. If no %> was found, return String.Empty
                if (end >= 0)
                {
                    // Adding the marker length keeps the closing %> in the result. For example,
                    // for "<%@ Page Debug=\"true\" %>" at start 0, the %> is at index 22, giving
                    // length 24, which is the whole directive.
                    var length = (end - start) + AspxDocTypeCloseDeclaration.Length;

                    // extract the substring from the first index of <%@ to %>
                    tagData = fileData.Substring(start, length);
                }
            }

            return tagData;
        }
    }
}
