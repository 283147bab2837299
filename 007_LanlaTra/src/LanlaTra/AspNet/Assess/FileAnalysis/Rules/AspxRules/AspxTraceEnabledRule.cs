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
   /// Implementation of IAspxFileRule to find Trace Enabled Attributes in Aspx file
   /// </summary>
   public class AspxTraceEnabledRule : IAspxFileRule
   {
      private readonly IAspxVulnerabilityBuilder _builder;

      /// <summary>
      /// \s* allows any whitespace, including none, around the equals sign. Only the double-quoted
      /// value "true" matches, in any case.
      /// </summary>
      private static readonly Regex TraceEnabled = new Regex(@"Trace\s*=\s*""true""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
      public string Id => "trace-enabled-aspx";
      private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(AspxTraceEnabledRule));

      /// <summary>
      /// The constructor takes an IAspxVulnerabilityBuilder to build the vulnerability
      /// </summary>
      /// <param name="builder">A IAspxVulnerabilityBuilder instance</param>
      public AspxTraceEnabledRule(IAspxVulnerabilityBuilder builder)
      {
         _builder = builder;
      }

      /// <summary>
      /// Evaluates the Aspx File for Trace Enabled Attributes
      /// </summary>
      /// <param name="aspxFile">The IAspxFile to evaluate</param>
      /// <returns>FindingSensors containing the Findings, null if no weaknesses</returns>
      public FindingSensors Evaluate(IAspxFile aspxFile)
      {
         // Only the page directive is searched. Trace settings found anywhere else in the file do
         // not produce a finding.
         if (TraceEnabled.IsMatch(aspxFile.PageDirective))
         {
            Logger.Trace(() => $"Found {Id} in {aspxFile.FilePath}. Contents: {aspxFile.PageDirective}");
            return _builder.Build(Id, aspxFile, aspxFile.PageDirective);
         }
         return null;
      }
   }
}
