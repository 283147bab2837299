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
   /// Implementation of IAspxFileRule to find ViewStateMac Disabled Attributes in Aspx file
   /// </summary>
   public class AspxViewStateMacRule : IAspxFileRule
   {
      private readonly IAspxVulnerabilityBuilder _builder;

      /// <summary>
      /// Matches EnableViewStateMac set to the double-quoted value "false", in any case, with any
      /// whitespace around the equals sign.
      /// </summary>
      private static readonly Regex ViewStateMacDisabled = new Regex(@"EnableViewStateMac\s*=\s*""false""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

      public string Id => "viewstate-mac-disabled";
      private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(AspxViewStateMacRule));

      /// <summary>
      /// The constructor takes an IAspxVulnerabilityBuilder to build the vulnerability
      /// </summary>
      /// <param name="builder">A IAspxVulnerabilityBuilder instance</param>
      public AspxViewStateMacRule(IAspxVulnerabilityBuilder builder)
      {
         _builder = builder;
      }

      /// <summary>
      /// Evaluates the Aspx File for ViewStateMac Disabled Attributes
      /// </summary>
      /// <param name="aspxFile">The IAspxFile to evaluate</param>
      /// <returns>FindingSensors containing the Findings, null if no weaknesses</returns>
      public FindingSensors Evaluate(IAspxFile aspxFile)
      {
         // Only the page directive is searched, and a match yields one finding carrying the whole
         // directive text.
         if (ViewStateMacDisabled.IsMatch(aspxFile.PageDirective))
         {
            Logger.Trace(() => $"Found {Id} in {aspxFile.FilePath}. Contents: {aspxFile.PageDirective}");
            return _builder.Build(Id, aspxFile, aspxFile.PageDirective);
         }
         return null;
      }
   }
}
