/*
 * Flags an ASPX page whose page directive switches event validation off. A case-insensitive
 * pattern tests the directive text, and on a match the injected builder makes a finding from the
 * rule Id, the file and the directive.
 */
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Aspx;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Builders;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.Rules.AspxRules
{
    public class AspxEventValidationPageDirectiveRule : IAspxFileRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AspxEventValidationPageDirectiveRule");
        private readonly IAspxVulnerabilityBuilder _builder;
        /// <summary>
        /// The pattern is unanchored and case-insensitive, and it allows whitespace on either side
        /// of the equals sign. For example, EnableEventValidation = "False" matches, but a
        /// single-quoted false does not.
        /// </summary>
        private static readonly Regex EventValidationDisabled = new Regex(@"EnableEventValidation(\s?)+=(\s?)+""false""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public string Id { get; } = "event-validation-disabled";

        public AspxEventValidationPageDirectiveRule(IAspxVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public FindingSensors Evaluate(IAspxFile aspxFile)
        {
            if (EventValidationDisabled.IsMatch(aspxFile.PageDirective))
            {
                // The string is concatenated inside the lambda, so it is only built when the
                // logger calls it.
                Logger.Trace(() => "Found " + this.Id + " in " + aspxFile.FilePath + ". Contents: " + aspxFile.PageDirective);
                return _builder.Build(Id, aspxFile, aspxFile.PageDirective);
            }
            return null; // No violation
        }
    }
}
