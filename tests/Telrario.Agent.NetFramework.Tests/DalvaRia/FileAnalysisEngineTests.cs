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
    /// GalveLor's file analysis as DalvaRia's FileAnalysis command runs it: a FileAnalysisEngine over a
    /// folder holding a web.config, with the System.Web configuration API of Mono reading the file.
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

        private static readonly string[] Flagged = { "compilation-debug", "custom-errors-off", "trace-enabled", "plaintext-conn-strings" };

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "galvelor-" + Guid.NewGuid().ToString("N"));

        public FileAnalysisEngineTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private List<string> Analyze(string webConfig)
        {
            File.WriteAllText(Path.Combine(_dir, "web.config"), webConfig);
            File.WriteAllText(Path.Combine(_dir, "jquery-1.4.2.min.js"), "/*! jQuery v1.4.2 jquery.com */");
            var settings = new FileAnalysisSettings(true, true)
            {
                PhysicalPath = _dir,
                VirtualPath = "/",
                ServerAppPaths = new List<string> { _dir },
                ShouldBeAnalyzed = true,
                FrameworkVersion = new Version(4, 0)
            };
            var results = new FileAnalysisEngine(new FileWrap()).AnalyzeApplication(settings);
            return results.Findings.Select(f => f.RuleId).ToList();
        }

        [Fact]
        public void UnsafeWebConfigIsFlaggedByEachRule()
        {
            var ruleIds = Analyze(UnsafeWebConfig);
            foreach (var rule in Flagged)
            {
                Assert.Contains(rule, ruleIds);
            }
        }

        [Fact]
        public void SafeWebConfigPassesTheseRules()
        {
            var ruleIds = Analyze(SafeWebConfig);
            Assert.Empty(ruleIds.Intersect(Flagged));
        }
    }
}
