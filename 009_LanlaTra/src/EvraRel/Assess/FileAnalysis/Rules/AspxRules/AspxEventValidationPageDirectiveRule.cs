/*
 * Flags an ASPX file whose page directive sets EnableEventValidation to "false" and hands the
 * directive to the builder as evidence. It returns null when the directive does not match.
 */
using System.Text.RegularExpressions;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.Aspx;

namespace EvraRel.Assess.FileAnalysis.Rules.AspxRules
{
    public class AspxEventValidationPageDirectiveRule : IAspxFileRule
    {
        public string Id { get { return "event-validation-disabled"; } }

        private readonly IAspxVulnerabilityBuilder _builder;
        /// <summary>
        /// The match ignores case and allows any whitespace around the equals sign. Only a
        /// double-quoted value matches, so EnableEventValidation='false' or an unquoted false is
        /// not flagged.
        /// </summary>
        private static readonly Regex Filter = new Regex(@"EnableEventValidation(\s?)+=(\s?)+""false""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public AspxEventValidationPageDirectiveRule(IAspxVulnerabilityBuilder builder)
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
