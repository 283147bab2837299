/*
 * Flags an ASPX file whose page directive sets ValidateRequest to "false" and passes the directive
 * to the builder as evidence. It returns null when there is no match.
 */
using System.Text.RegularExpressions;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.Aspx;

namespace EvraRel.Assess.FileAnalysis.Rules.AspxRules
{
    public class AspxRequestValidationPageDirectiveRule : IAspxFileRule
    {
        public string Id { get { return "request-validation-disabled"; } }

        private readonly IAspxVulnerabilityBuilder _builder;
        /// <summary>
        /// The match ignores case and allows whitespace around the equals sign. The value has to be
        /// double-quoted, so ValidateRequest='false' is not flagged.
        /// </summary>
        private static readonly Regex Filter = new Regex(@"ValidateRequest(\s?)+=(\s?)+""false""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public AspxRequestValidationPageDirectiveRule(IAspxVulnerabilityBuilder builder)
        {
            _builder = builder;
        }
        
        public FindingSensors Evaluate(IAspxFile aspxFile)
        {
            if (Filter.IsMatch(aspxFile.PageDirective))
                return _builder.Build(Id, aspxFile, aspxFile.PageDirective);

            return null;
        }
    }
}
