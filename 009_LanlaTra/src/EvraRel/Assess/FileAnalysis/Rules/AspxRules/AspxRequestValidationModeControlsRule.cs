/*
 * Searches the whole file text, not just the page directive, for prefixed control tags that set
 * ValidateRequestMode to Disabled. It returns a single finding whose evidence lists every matching
 * tag, or null when no tag matches.
 */
using System.Text;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using EvraRel.Assess.FileAnalysis.Builders;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Aspx;

namespace EvraRel.Assess.FileAnalysis.Rules.AspxRules
{
    public class AspxRequestValidationModeControlsRule : IAspxFileRule
    {
        public string Id { get { return "request-validation-control-disabled"; } }

        private readonly IAspxVulnerabilityBuilder _builder;
        /// <summary>
        /// Needs a tag name with a colon prefix, as in &lt;asp:TextBox
        /// ValidateRequestMode='Disabled'&gt;. Either quote style and any case match, and [^&gt;]
        /// keeps each match inside one tag.
        /// </summary>
        private static readonly Regex Filter = new Regex(@"<[^\s/]+:(([^\>])*)ValidateRequestMode((\s+)?)" + "=" + @"((\s+)?)(""|')Disabled(""|')(([^\>])*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public AspxRequestValidationModeControlsRule(IAspxVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public FindingSensors Evaluate(IAspxFile aspxFile)
        {
            MatchCollection matchCollection = Filter.Matches(aspxFile.FileContents);
            if (matchCollection.Count > 0)
            {
                // Evidence is passed as null here because it is overwritten below from all the
                // matches. For example, two matches give "tagA\n...\ntagB\n...\n".
                FindingSensors vulnerability = _builder.Build(Id, aspxFile, null);
                StringBuilder stringBuilder = new StringBuilder();
                foreach (Match match in matchCollection)
                {
                    stringBuilder.AppendLine(match.Value);
                    stringBuilder.AppendLine("...");
                }
                vulnerability.Evidence = stringBuilder.ToString();

                // The message is built in a lambda, so its string is only formatted when the
                // logger calls it.
                Logging.LogVerbose(() => $"{Id} trace found for: {aspxFile.FilePath}");
                return vulnerability;
            }

            return null;
        }
    }
}
