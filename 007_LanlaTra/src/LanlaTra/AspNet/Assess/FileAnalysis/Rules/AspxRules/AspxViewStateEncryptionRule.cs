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
   /// Implementation of IAspxFileRule to find ViewState Encryption Disabled Attributes in Aspx file
   /// </summary>
   public class AspxViewStateEncryptionRule : IAspxFileRule
   {
      private readonly IAspxVulnerabilityBuilder _builder;

      /// <summary>
      /// Matches ViewStateEncryptionMode set to the double-quoted value "Never", with any
      /// whitespace around the equals sign.
      /// </summary>
      private static readonly Regex ViewStateEncryptionSetToNever = new Regex(@"ViewStateEncryptionMode(\s?)+=(\s?)+""Never""", RegexOptions.Compiled);
      public string Id => "viewstate-encryption-disabled";
      private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(AspxViewStateEncryptionRule));

      /// <summary>
      /// The constructor takes an IAspxVulnerabilityBuilder to build the vulnerability
      /// </summary>
      /// <param name="builder">A IAspxVulnerabilityBuilder instance</param>
      public AspxViewStateEncryptionRule(IAspxVulnerabilityBuilder builder)
      {
         _builder = builder;
      }

      /// <summary>
      /// Evaluates the Aspx File for ViewState Encryption Disabled Attributes
      /// </summary>
      /// <param name="aspxFile">The IAspxFile to evaluate</param>
      /// <returns>FindingSensors containing the Findings, null if no weaknesses</returns>
      public FindingSensors Evaluate(IAspxFile aspxFile)
      {
         // Only the page directive is searched, and a match yields one finding carrying the whole
         // directive text.
         if (ViewStateEncryptionSetToNever.IsMatch(aspxFile.PageDirective))
         {
            Logger.Trace(() => $"Found {Id} in {aspxFile.FilePath}. Contents: {aspxFile.PageDirective}");
            return _builder.Build(Id, aspxFile, aspxFile.PageDirective);
         }
         return null;
      }
   }
}
