using DalteNo.TeamServerMessages.Finding;
using DalteNo.Logs;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace GalveLor
{
    public class AspxAnalyzer
    {
        /// <summary>
        /// The pattern "(\s?)+" allows any run of whitespace around "=", and matching is
        /// case-sensitive, so "validaterequest" in lower case is not reported.
        /// </summary>
        private static Regex _requestValidationDisabledRegex = new Regex("ValidateRequest(\\s?)+=(\\s?)+\"false\"", RegexOptions.Compiled);
        /// <summary>
        /// Matches a whole prefixed server-control tag such as &lt;asp:TextBox ...
        /// ValidateRequestMode="Disabled" ...&gt;, case-insensitively, with either quote style; the
        /// tag may not contain "&gt;" before its end.
        /// </summary>
        private static Regex _requestValidationDisabledControlsRegex = new Regex("<[^\\s/]+:(([^\\>])*)ValidateRequestMode((\\s+)?)=((\\s+)?)(\"|')Disabled(\"|')(([^\\>])*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex _eventValidationDisabled = new Regex("EnableEventValidation(\\s?)+=(\\s?)+\"false\"", RegexOptions.Compiled);
        private static Regex _viewStateEncryptionSetToNever = new Regex("ViewStateEncryptionMode(\\s?)+=(\\s?)+\"Never\"", RegexOptions.Compiled);
        private static Regex _viewstateMacDisabled = new Regex("EnableViewStateMac(\\s?)+=(\\s?)+\"false\"", RegexOptions.Compiled);
        /// <summary>
        /// Only the directive text is searched, so a "Debug" attribute elsewhere in the page never
        /// reaches this pattern.
        /// </summary>
        private static Regex _debugTrue = new Regex("Debug(\\s?)+=(\\s?)+\"true\"", RegexOptions.Compiled);
        private static Regex _traceEnabled = new Regex("Trace(\\s?)+=(\\s?)+\"true\"", RegexOptions.Compiled);
        private readonly FileAnalysisSettings _settings;
        /// <summary>
        /// Only the first "&lt;%@" block is read; a page whose first directive is not the Page
        /// directive has that other block checked instead.
        /// </summary>
        const string OpenDelimiter = "<%@";
        const string CloseDelimiter = "%>";

        public AspxAnalyzer(FileAnalysisSettings settings)
        {
            _settings = settings;
        }
        /// <summary>
        /// Analyze the provided aspx file contents for insecure aspx configuration settings
        /// </summary>
        /// <param name="aspxPage">ASPX FileWrapper</param>
        /// <returns>FindingDTM list representing the vulnerabilities</returns>
        public List<FindingDTM> AnalyzeFile(FileWrapper aspxPage)
        {
            var findings = new List<FindingDTM>();
            var fileContents = aspxPage.GetFileContents();
            var pageDirective = FindPageDirective(fileContents);
            if (!string.IsNullOrEmpty(pageDirective))
            {
                CheckDebug(aspxPage, findings, pageDirective);
                CheckRequestValidation(aspxPage, findings, pageDirective);
                // This check scans the whole file rather than the directive, because the setting
                // sits on individual controls.
                CheckRequestValidationControls(aspxPage, findings, fileContents);
                CheckEventValidation(aspxPage, findings, pageDirective);
                CheckViewStateEncryption(aspxPage, findings, pageDirective);
                CheckViewStateMac(aspxPage, findings, pageDirective);
                CheckTraceEnabled(aspxPage, findings, pageDirective);
            }
            return findings;
        }
        /// <summary>
        /// A null or empty snippet leaves the "snippet" property out; otherwise the snippet is
        /// prefixed "1: " to read as line one before masking.
        /// </summary>
        private static FindingDTM CreateFinding(string ruleId, string filePath, string snippet)
        {
            var finding = new FindingDTM { RuleId = ruleId };
            var properties = new Dictionary<string, string>
            {
                {"aspx", filePath }
            };
            if (!string.IsNullOrEmpty(snippet))
            {
                snippet = SnippetUtil.RemoveSensitiveData("1: " + snippet);
                properties.Add("snippet", snippet);
            }
            finding.Properties = properties;
            return finding;
        }

        private void CheckRequestValidation(FileWrapper aspxPage, List<FindingDTM> findings, string pageDirective)
        {
            if (_settings.IsRuleDisabled("request-validation-disabled"))
            {
                return;
            }
            if (_requestValidationDisabledRegex.IsMatch(pageDirective))
            {
                findings.Add(CreateFinding("request-validation-disabled", aspxPage.GetVirtualFilePath(), pageDirective));
            }
        }

        private void CheckRequestValidationControls(FileWrapper aspxPage, List<FindingDTM> findings, string fileContents)
        {
            if (_settings.IsRuleDisabled("request-validation-control-disabled"))
            {
                return;
            }
            // All matching controls in the file produce a single finding, not one per control.
            MatchCollection found = _requestValidationDisabledControlsRegex.Matches(fileContents);
            if (found.Count > 0)
            {
                // Controls are reported through Evidence instead of the snippet property, so no
                // masking is applied to them.
                var finding = CreateFinding("request-validation-control-disabled", aspxPage.GetVirtualFilePath(), null);
                var evidenceBuilder = new StringBuilder();
                foreach (Match match in found)
                {
                    // Each matched tag is followed by a "..." line, e.g. two tags give four lines
                    // of evidence.
                    evidenceBuilder.AppendLine(match.Value);
                    evidenceBuilder.AppendLine("...");
                }
                finding.Evidence = evidenceBuilder.ToString();
                Logging.LogVerbose("{0} trace found for: {1}", "request-validation-control-disabled", aspxPage.GetFilePath());
                findings.Add(finding);
            }
        }

        private void CheckEventValidation(FileWrapper aspxPage, List<FindingDTM> findings, string pageDirective)
        {
            if (_settings.IsRuleDisabled("event-validation-disabled"))
            {
                return;
            }
            if (_eventValidationDisabled.IsMatch(pageDirective))
            {
                findings.Add(CreateFinding("event-validation-disabled", aspxPage.GetVirtualFilePath(), pageDirective));
            }
        }

        private void CheckViewStateEncryption(FileWrapper aspxPage, List<FindingDTM> findings, string pageDirective)
        {
            if (_settings.IsRuleDisabled("viewstate-encryption-disabled"))
            {
                return;
            }
            if (_viewStateEncryptionSetToNever.IsMatch(pageDirective))
            {
                findings.Add(CreateFinding("viewstate-encryption-disabled", aspxPage.GetVirtualFilePath(), pageDirective));
            }
        }

        private void CheckViewStateMac(FileWrapper aspxPage, List<FindingDTM> findings, string pageDirective)
        {
            if (_settings.IsRuleDisabled("viewstate-mac-disabled"))
            {
                return;
            }
            if (_viewstateMacDisabled.IsMatch(pageDirective))
            {
                findings.Add(CreateFinding("viewstate-mac-disabled", aspxPage.GetVirtualFilePath(), pageDirective));
            }
        }

        private void CheckDebug(FileWrapper aspxPage, List<FindingDTM> findings, string pageDirective)
        {
            if (_settings.IsRuleDisabled("compilation-debug"))
            {
                return;
            }
            if (_debugTrue.IsMatch(pageDirective))
            {
                findings.Add(CreateFinding("compilation-debug", aspxPage.GetVirtualFilePath(), pageDirective));
            }
        }
        private void CheckTraceEnabled(FileWrapper aspxPage, List<FindingDTM> findings, string pageDirective)
        {
            if (_settings.IsRuleDisabled("trace-enabled-aspx"))
            {
                return;
            }
            if (_traceEnabled.IsMatch(pageDirective))
            {
                findings.Add(CreateFinding("trace-enabled-aspx", aspxPage.GetVirtualFilePath(), pageDirective));
            }
        }

        /// <summary>
        /// Find the page directive in an aspx file
        /// </summary>
        /// <param name="fileContents">STRING aspx fileContents</param>
        /// <returns>STRING page directive</returns>
        private static string FindPageDirective(string fileContents)
        {
            var pageDirective = string.Empty;
            // A null file yields -1 and therefore an empty directive.
            var openIndex = fileContents?.IndexOf(OpenDelimiter, StringComparison.Ordinal) ?? -1;
            if (openIndex >= 0)
            {
                // The search for "%>" starts at the opener, so an earlier "%>" cannot produce a
                // negative length.
                var closeIndex = fileContents.IndexOf(CloseDelimiter, openIndex, StringComparison.Ordinal);
                if (closeIndex >= 0)
                {
                    // Includes the closing delimiter, e.g. opener at 0 and "%>" at 20 gives length
                    // 22.
                    var pageDirectiveLength = closeIndex - openIndex + CloseDelimiter.Length;
                    pageDirective = fileContents.Substring(openIndex, pageDirectiveLength);
                }
            }
            return pageDirective;
        }
    }
}
