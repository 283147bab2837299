using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DalteNo.Wrappers;
using LanlaTra.AspNet.Assess.FileAnalysis;
using LanlaTra.AspNet.Assess.FileAnalysis.Aspx;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules.AspxRules;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules;
using LanlaTra.AspNet.Assess.FileAnalysis.Utils;
using LanlaTra.Instrumentation.Tests;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.NetFx
{
    /// <summary>
    /// The web.config and .aspx analysis engines with their rules, over files written to a temporary
    /// application folder.
    /// </summary>
    public class FileAnalysisTests : IDisposable
    {
        private readonly string _app = Path.Combine(Path.GetTempPath(), "netfx-fa-" + Guid.NewGuid().ToString("N"));
        private readonly IFileWrap _fileWrap = new FileWrap();

        public FileAnalysisTests()
        {
            Directory.CreateDirectory(Path.Combine(_app, "safe"));
        }

        public void Dispose() => Directory.Delete(_app, true);

        [Fact]
        public void WebConfigRulesFlagTheUnsafeFileAndPassTheSafeOne()
        {
            File.WriteAllText(Path.Combine(_app, "web.config"),
                "<configuration>\n" +
                "  <connectionStrings>\n" +
                "    <add name=\"db\" connectionString=\"Server=db;User Id=sa;Password=hunter2;\" />\n" +
                "  </connectionStrings>\n" +
                "  <system.web>\n" +
                "    <compilation debug=\"true\" />\n" +
                "    <customErrors mode=\"Off\" />\n" +
                "    <trace enabled=\"true\" localOnly=\"false\" />\n" +
                "    <membership><providers><add name=\"Sql\" minRequiredNonalphanumericCharacters=\"0\" /></providers></membership>\n" +
                "  </system.web>\n" +
                "</configuration>\n");
            File.WriteAllText(Path.Combine(_app, "safe", "web.config"),
                "<configuration>\n" +
                "  <connectionStrings>\n" +
                "    <add name=\"db\" connectionString=\"Server=db;Integrated Security=true;\" />\n" +
                "  </connectionStrings>\n" +
                "  <system.web>\n" +
                "    <compilation debug=\"false\" />\n" +
                "    <customErrors mode=\"RemoteOnly\" />\n" +
                "    <trace enabled=\"true\" localOnly=\"true\" />\n" +
                "  </system.web>\n" +
                "</configuration>\n");

            IConfigVulnerabilityBuilder builder = new ConfigEvidenceVulnerabilityBuilder(new ConfigVulnerabilityBuilder());
            var engine = new WebConfigAnalysisEngine(
                new TestConfiguration(new Dictionary<string, object>()),
                new WebConfigFileProvider(_fileWrap, new ConfigSectionBuilder()),
                new IConfigFileRule[]
                {
                    new DebugCompileRule(builder), new CustomErrorsRule(builder),
                    new TraceEnabledRule(builder), new PlaintextConnectionStringRule(builder), new WeakMembershipConfigRule(builder)
                });

            var findings = engine.FindVulnerabilities(_app, new List<string> { Path.Combine(_app, "safe") }, CancellationToken.None).ToList();

            Assert.Equal(new[] { "compilation-debug", "custom-errors-off", "plaintext-conn-strings", "trace-enabled", "weak-membership-config" },
                findings.Select(f => f.RuleId).OrderBy(id => id));
            Assert.Equal("0", findings.Single(f => f.RuleId == "weak-membership-config").Properties["minRequiredNonalphanumericCharacters"]);
            Assert.All(findings, f => Assert.Equal("\\web.config", f.Properties["path"]));
            var connectionStrings = findings.Single(f => f.RuleId == "plaintext-conn-strings");
            Assert.Contains("<add name=\"db\"", connectionStrings.Properties["snippet"]);
            Assert.DoesNotContain("hunter2", connectionStrings.Properties["snippet"]);
        }

        [Fact]
        public void WebConfigRulesAlsoReadLocationElementsUnderConfiguration()
        {
            File.WriteAllText(Path.Combine(_app, "web.config"),
                "<configuration>\n" +
                "  <system.web>\n" +
                "    <customErrors mode=\"RemoteOnly\" />\n" +
                "  </system.web>\n" +
                "  <location path=\"admin\">\n" +
                "    <system.web>\n" +
                "      <customErrors mode=\"Off\" />\n" +
                "    </system.web>\n" +
                "  </location>\n" +
                "</configuration>\n");

            var engine = new WebConfigAnalysisEngine(
                new TestConfiguration(new Dictionary<string, object>()),
                new WebConfigFileProvider(_fileWrap, new ConfigSectionBuilder()),
                new IConfigFileRule[] { new CustomErrorsRule(new ConfigVulnerabilityBuilder()) });

            var finding = Assert.Single(engine.FindVulnerabilities(_app, new List<string>(), CancellationToken.None));

            Assert.Equal("custom-errors-off", finding.RuleId);
            Assert.Equal("admin", finding.Properties["locationPath"]);
        }

        [Fact]
        public void XmlLinesAreFoundAfterAPartialMatchBreaksOnARepeatedParent()
        {
            var parser = new XmlFileLineParser("<root>\n<a>\n<a>\n<b />\n</a>\n</a>\n</root>");

            var lines = parser.GetMatchingLines("<a><b /></a>");

            Assert.Equal(new[] { 3, 4, 5 }, lines.Select(l => l.LineNumber));
        }

        [Fact]
        public void AspxRulesFlagPageDirectivesAndControls()
        {
            File.WriteAllText(Path.Combine(_app, "Unsafe.aspx"),
                "<%@ Page Language=\"C#\" Debug=\"true\" Trace=\"true\" EnableEventValidation=\"false\" ValidateRequest=\"false\" EnableViewStateMac=\"false\" ViewStateEncryptionMode=\"Never\" %>\n" +
                "<asp:TextBox ID=\"q\" runat=\"server\" ValidateRequestMode=\"Disabled\" />\n");
            File.WriteAllText(Path.Combine(_app, "safe", "Safe.aspx"),
                "<%@ Page Language=\"C#\" Debug=\"false\" %>\n<asp:TextBox ID=\"q\" runat=\"server\" />\n");

            IAspxVulnerabilityBuilder builder = new AspxVulnerabilityBuilder();
            var engine = new AspxAnalysisEngine(
                new TestConfiguration(new Dictionary<string, object>()),
                new AspxFileProvider(_fileWrap),
                new IAspxFileRule[]
                {
                    new AspxDebugPageDirectiveRule(builder), new AspxEventValidationPageDirectiveRule(builder),
                    new AspxRequestValidationModeControlsRule(builder), new AspxRequestValidationPageDirectiveRule(builder),
                    new AspxTraceEnabledRule(builder), new AspxViewStateEncryptionRule(builder), new AspxViewStateMacRule(builder)
                });

            var findings = engine.FindVulnerabilities(_app, new[] { Path.Combine(_app, "safe") }, CancellationToken.None).ToList();

            Assert.Equal(new[]
                {
                    "compilation-debug", "event-validation-disabled", "request-validation-control-disabled",
                    "request-validation-disabled", "trace-enabled-aspx", "viewstate-encryption-disabled", "viewstate-mac-disabled"
                },
                findings.Select(f => f.RuleId).OrderBy(id => id));
            Assert.All(findings, f => Assert.Equal("\\Unsafe.aspx", f.Properties["path"]));
        }
    }
}
