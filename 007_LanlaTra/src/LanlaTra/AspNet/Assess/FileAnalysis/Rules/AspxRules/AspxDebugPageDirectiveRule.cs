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
   /// Implementation of IAspxFileRule to find Debug Page Directives in Aspx file
   /// </summary>
   public class AspxDebugPageDirectiveRule : IAspxFileRule
   {
      private readonly IAspxVulnerabilityBuilder _builder;

      /// <summary>
      /// (\s?)+ allows any run of whitespace, including none, on either side of the equals sign.
      /// Only the quoted value "true" matches, in any letter case.
      /// </summary>
      private static readonly Regex DebugTrue = new Regex(@"Debug(\s?)+=(\s?)+""true""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
      public string Id => "compilation-debug";
      private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(AspxDebugPageDirectiveRule));

      /// <summary>
      /// The constructor takes an IAspxVulnerabilityBuilder to build the vulnerability
      /// </summary>
      /// <param name="builder">A IAspxVulnerabilityBuilder instance</param>
      public AspxDebugPageDirectiveRule(IAspxVulnerabilityBuilder builder)
      {
         _builder = builder;
      }

      /// <summary>
      /// Evaluates the Aspx File for Debug Page Directives
      /// </summary>
      /// <param name="aspxFile">The IAspxFile to evaluate</param>
      /// <returns>FindingSensors containing the Findings, null if no weaknesses</returns>
      public FindingSensors Evaluate(IAspxFile aspxFile)
      {
         // Only the page directive is searched, so Debug attributes elsewhere in the markup are
         // ignored. The whole directive becomes the evidence.
         if (DebugTrue.IsMatch(aspxFile.PageDirective))
         {
            Logger.Trace(() => $"Found {Id} in {aspxFile.FilePath}. Contents: {aspxFile.PageDirective}");
            return _builder.Build(Id, aspxFile, aspxFile.PageDirective);
         }
         return null;
      }
   }
}
