using System.Text;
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
   /// Implementation of IAspxFileRule to find RequestValidationMode Disabled Controls in Aspx File
   /// </summary>
   public class AspxRequestValidationModeControlsRule : IAspxFileRule
   {
      private readonly IAspxVulnerabilityBuilder _builder;

      /// <summary>
      /// Matches any prefixed server control tag, such as asp:TextBox, whose attributes include
      /// ValidateRequestMode set to Disabled, in single or double quotes. The tag cannot span a
      /// closing angle bracket.
      /// </summary>
      private static readonly Regex RequestValidationDisabledControlsRegex = new Regex(@"<[^\s/]+:(([^\>])*)ValidateRequestMode((\s+)?)=((\s+)?)(\""|')Disabled(\""|')(([^\>])*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
      public string Id => "request-validation-control-disabled";
      private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(AspxRequestValidationModeControlsRule));

      /// <summary>
      /// The constructor takes an IAspxVulnerabilityBuilder to build the vulnerability
      /// </summary>
      /// <param name="builder">A IAspxVulnerabilityBuilder instance</param>
      public AspxRequestValidationModeControlsRule(IAspxVulnerabilityBuilder builder)
      {
         _builder = builder;
      }

      /// <summary>
      /// Evaluates the Aspx File for RequestValidationMode Disabled Controls
      /// </summary>
      /// <param name="aspxFile">The IAspxFile to evaluate</param>
      /// <returns>FindingSensors containing the Findings, null if no weaknesses</returns>
      public FindingSensors Evaluate(IAspxFile aspxFile)
      {
         // The whole file is searched here, not just the page directive, because controls appear
         // throughout the markup.
         var matches = RequestValidationDisabledControlsRegex.Matches(aspxFile.FileContents);
         if (matches.Count > 0)
         {
            // The builder is given no snippet because the evidence is set below from every
            // matching tag.
            var finding = _builder.Build(Id, aspxFile, null);
            var sb = new StringBuilder();
            foreach (Match match in matches)
            {
               // Each matched tag is followed by an ellipsis line, so two matches produce four
               // lines of evidence.
               sb.AppendLine(match.Value);
               sb.AppendLine("...");
            }
            finding.Evidence = sb.ToString();
            Logger.Trace(() => $"Found {Id} in {aspxFile.FilePath}. Evidence: {finding.Evidence}");
            return finding;
         }
         return null;
      }
   }
}
