using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.AspNet.Assess.FileAnalysis.Aspx;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.AspxRules
{
   /// <summary>
   /// Implementation of IAspxFileRule to find EventValidation Disabled Attributes in Aspx file
   /// </summary>
   public class AspxEventValidationPageDirectiveRule : IAspxFileRule
   {
      private readonly IAspxVulnerabilityBuilder _builder;

      /// <summary>
      /// Matches EnableEventValidation set to the double-quoted value "false", in any case, with
      /// any whitespace around the equals sign.
      /// </summary>
      private static readonly Regex EventValidationDisabled = new Regex(@"EnableEventValidation(\s?)+=(\s?)+""false""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

      public string Id => "event-validation-disabled";
      private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(AspxEventValidationPageDirectiveRule));

      /// <summary>
      /// The constructor takes an IAspxVulnerabilityBuilder to build the vulnerability
      /// </summary>
      /// <param name="builder">A IAspxVulnerabilityBuilder instance</param>
      public AspxEventValidationPageDirectiveRule(IAspxVulnerabilityBuilder builder)
      {
         _builder = builder;
      }

      /// <summary>
      /// Evaluates the Aspx File for EventValidation Disabled Page Directives
      /// </summary>
      /// <param name="aspxFile">The IAspxFile to evaluate</param>
      /// <returns>FindingSensors containing the Findings, null if no weaknesses</returns>
      public FindingSensors Evaluate(IAspxFile aspxFile)
      {
         // Only the page directive is searched, and a match yields one finding built from the
         // whole directive text.
         if (EventValidationDisabled.IsMatch(aspxFile.PageDirective))
         {
            Logger.Trace(() => $"Found {Id} in {aspxFile.FilePath}. Contents: {aspxFile.PageDirective}");
            return _builder.Build(Id, aspxFile, aspxFile.PageDirective);
         }
         return null;
      }
   }
}
