using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalteNo.Wrappers;
using GalveLor;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.DalvaRia
{
    /// <summary>
    /// GalveLor's file analysis as DalvaRia's FileAnalysis command runs it: a FileAnalysisEngine over an
    /// application folder, whose web.config Mono's configuration API reads for the rules.
    /// </summary>
    public class FileAnalysisEngineTests : IDisposable
    {
        internal const string UnsafeWebConfig =
@"<?xml version=""1.0""?>
<configuration>
  <connectionStrings>
    <add name=""Db"" connectionString=""Server=db;Database=shop;User Id=sa;Password=Secret123;"" providerName=""System.Data.SqlClient"" />
  </connectionStrings>
  <system.web>
    <compilation debug=""true"" targetFramework=""4.0"" />
    <customErrors mode=""Off"" />
    <trace enabled=""true"" localOnly=""false"" />
  </system.web>
</configuration>";

        internal const string SafeWebConfig =
@"<?xml version=""1.0""?>
<configuration>
  <connectionStrings>
    <add name=""Db"" connectionString=""Server=db;Database=shop;Integrated Security=SSPI;"" providerName=""System.Data.SqlClient"" />
  </connectionStrings>
  <system.web>
    <compilation debug=""false"" targetFramework=""4.0"" />
    <customErrors mode=""On"" />
    <trace enabled=""false"" />
  </system.web>
</configuration>";

        private static readonly string[] Flagged = { "compilation-debug", "custom-errors-off", "plaintext-conn-strings", "trace-enabled" };

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "galvelor-" + Guid.NewGuid().ToString("N"));

        public FileAnalysisEngineTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private FileAnalysisResults Analyze(string webConfig)
        {
            File.WriteAllText(Path.Combine(_dir, "web.config"), webConfig);
            File.WriteAllText(Path.Combine(_dir, "jquery-1.4.2.min.js"), "/*! jQuery v1.4.2 */");
            var settings = new FileAnalysisSettings(true, true)
            {
                PhysicalPath = _dir,
                VirtualPath = "/",
                ServerAppPaths = new List<string> { _dir },
                ShouldBeAnalyzed = true,
                FrameworkVersion = new Version(4, 0)
            };
            return new FileAnalysisEngine(new FileWrap()).AnalyzeApplication(settings);
        }

        [Fact]
        public void UnsafeWebConfigIsFlaggedByEachRule()
        {
            var results = Analyze(UnsafeWebConfig);
            Assert.Equal(Flagged, results.Findings.Select(f => f.RuleId).Intersect(Flagged).OrderBy(r => r));
            Assert.Contains("jQuery", results.Technologies);
        }

        [Fact]
        public void SafeWebConfigPassesTheseRules()
        {
            Assert.Empty(Analyze(SafeWebConfig).Findings.Select(f => f.RuleId).Intersect(Flagged));
        }

        [Fact]
        public void TrustElementWithLegacyCasModelLeavesTheRulesRunning()
        {
            var results = Analyze(UnsafeWebConfig.Replace("<system.web>", "<system.web>\n    <trust level=\"Full\" legacyCasModel=\"true\" />"));
            Assert.Equal(Flagged, results.Findings.Select(f => f.RuleId).Intersect(Flagged).OrderBy(r => r));
        }

        [Fact]
        public void MembershipProviderWithoutNonalphanumericCharactersIsFlagged()
        {
            var results = Analyze(SafeWebConfig.Replace("<system.web>", "<system.web>\n    <membership><providers><clear /><add name=\"Sql\" type=\"System.Web.Security.SqlMembershipProvider\" " +
                "minRequiredNonalphanumericCharacters=\"0\" minRequiredPasswordLength=\"8\" /></providers></membership>"));
            var finding = Assert.Single(results.Findings, f => f.RuleId == "weak-membership-config");
            Assert.Equal("0", finding.Properties["MinRequiredNonAlphanumericCharacters"]);
        }

        [Fact]
        public void PasswordWithAHyphenIsMaskedWhole()
        {
            Assert.Equal("1: <user password=\"******\" />", SnippetUtil.RemoveSensitiveData("1: <user password=\"ab-cd\" />"));
        }
    }
}
