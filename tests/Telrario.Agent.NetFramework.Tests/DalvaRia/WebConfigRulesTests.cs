using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalteNo.TeamServerMessages.Finding;
using GalveLor.WebConfig;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.DalvaRia
{
    /// <summary>
    /// GalveLor's web.config rules as its WebConfigAnalyzer runs them: WebConfigFinder opens the
    /// application's web.config through the configuration API of Mono and each rule evaluates it.
    /// </summary>
    public class WebConfigRulesTests : IDisposable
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

        public WebConfigRulesTests()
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
            // Some rules are internal to GalveLor, so they are created by name.
            var rules = new[] { "CompileDebugRule", "CustomErrorsRule", "TraceEnabledRule", "PlaintextConnStringsRule" }
                .Select(n => (BaseWebConfigRule)Activator.CreateInstance(typeof(BaseWebConfigRule).Assembly.GetType("GalveLor.WebConfig.Rules." + n), true))
                .ToList();
            var findings = new List<FindingDTM>();
            foreach (var config in WebConfigFinder.GetWebConfigsForApp(_dir, "/", new List<string>()))
            {
                foreach (var rule in rules)
                {
                    rule.Evaluate(config, findings);
                }
            }
            return findings.Select(f => f.RuleId).ToList();
        }

        [Fact]
        public void UnsafeWebConfigIsFlaggedByEachRule()
        {
            Assert.Equal(Flagged.OrderBy(r => r), Analyze(UnsafeWebConfig).OrderBy(r => r));
        }

        [Fact]
        public void SafeWebConfigPassesTheseRules()
        {
            Assert.Empty(Analyze(SafeWebConfig));
        }
    }
}
