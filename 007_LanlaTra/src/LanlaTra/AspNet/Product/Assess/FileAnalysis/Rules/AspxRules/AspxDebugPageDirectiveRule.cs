/*
 * Flags an ASPX page whose page directive turns on debug compilation. The directive text is tested
 * against a case-insensitive pattern, and on a match the injected builder turns the rule Id, the
 * file and the directive into a finding.
 */
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Aspx;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Builders;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.Rules.AspxRules
{
    public class AspxDebugPageDirectiveRule : IAspxFileRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AspxDebugPageDirectiveRule");
        private readonly IAspxVulnerabilityBuilder _builder;
        /// <summary>
        /// Unanchored and case-insensitive, with any run of whitespace allowed around the equals
        /// sign: Debug = "TRUE" matches, while a single-quoted value does not.
        /// </summary>
        private static readonly Regex DebugTrue = new Regex(@"Debug(\s?)+=(\s?)+""true""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public string Id { get; } = "compilation-debug";

        public AspxDebugPageDirectiveRule(IAspxVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public FindingSensors Evaluate(IAspxFile aspxFile)
        {
            if (DebugTrue.IsMatch(aspxFile.PageDirective))
            {
                // The message is concatenated inside the lambda, so the string is only built when
                // the logger invokes it.
                Logger.Trace(() => "Found " + this.Id + " in " + aspxFile.FilePath + ". Contents: " + aspxFile.PageDirective);
                return _builder.Build(Id, aspxFile, aspxFile.PageDirective);
            }

            return null; // No violation
        }
    }
}
