/*
 * Flags an ASPX file whose page directive sets Debug to "true" and passes the directive text to
 * the builder as evidence. It returns null when the pattern does not match.
 */
using System.Text.RegularExpressions;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.Aspx;

namespace EvraRel.Assess.FileAnalysis.Rules.AspxRules
{
    public class AspxDebugPageDirectiveRule : IAspxFileRule
    {
        public string Id { get { return "compilation-debug"; } }

        private readonly IAspxVulnerabilityBuilder _builder;
        /// <summary>
        /// The match ignores case. (\s?)+ allows any run of whitespace on either side of the equals
        /// sign, so Debug = "TRUE" matches, but the value must be in double quotes.
        /// </summary>
        private static readonly Regex Filter = new Regex(@"Debug(\s?)+=(\s?)+""true""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public AspxDebugPageDirectiveRule(IAspxVulnerabilityBuilder builder)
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
