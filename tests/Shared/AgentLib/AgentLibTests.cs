using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Telrario.AgentLib.Tests
{
    /// <summary>
    /// Each AgentLib call once, through the native rules engine's stand-in (stubs/telrario_c).
    /// The engine's log settings are process-wide, so these tests share one collection.
    /// </summary>
    [Collection("AgentLib")]
    public class AgentLibTests
    {
        private readonly AgentLib _agentLib = new AgentLib();

        private static string NewLogDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "telrario_c-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void InitWithOptions_WritesTheEngineLogInTheGivenDirectory()
        {
            var dir = NewLogDir();
            _agentLib.InitWithOptions(true, dir, AgentLibLogLevel.Info);
            _agentLib.ChangeLogSettings(false, AgentLibLogLevel.Warn);

            Assert.Contains("[INFO] initialized, log level INFO", File.ReadAllText(Path.Combine(dir, "telrario_c.log")));
        }

        [Fact]
        public void ChangeLogSettings_RaisesTheLevelSoEvaluationsAreLogged()
        {
            var dir = NewLogDir();
            _agentLib.InitWithOptions(true, dir, AgentLibLogLevel.Warn);
            _agentLib.EvaluateInput("before", InputType.ParameterValue, RuleType.SqlInjection, EvalOptions.None);
            _agentLib.ChangeLogSettings(true, AgentLibLogLevel.Debug);
            _agentLib.EvaluateInput("after", InputType.ParameterValue, RuleType.SqlInjection, EvalOptions.None);
            _agentLib.ChangeLogSettings(false, AgentLibLogLevel.Warn);

            var lines = File.ReadAllLines(Path.Combine(dir, "telrario_c.log"));
            Assert.Single(lines, l => l.StartsWith("[DEBUG] evaluate_input:"));
        }

        [Fact]
        public void EvaluateInput_ReportsOnlyTheRuleTheInputTrips()
        {
            var results = _agentLib.EvaluateInput("x' OR 1=1 --", InputType.ParameterValue,
                RuleType.SqlInjection | RuleType.ReflectedXss | RuleType.CmdInjection, EvalOptions.None);

            var result = Assert.Single(results);
            Assert.Equal(RuleType.SqlInjection, result.RuleType);
            Assert.Equal(InputType.ParameterValue, result.InputType);
            Assert.Equal(90, result.Score);
        }

        [Fact]
        public void EvaluateHeaderInput_FlagsAScannerUserAgent()
        {
            var results = _agentLib.EvaluateHeaderInput("User-Agent", "sqlmap/1.7.2#stable", RuleType.BotBlocker, EvalOptions.None);

            var result = Assert.Single(results);
            Assert.Equal(RuleType.BotBlocker, result.RuleType);
            Assert.Equal(InputType.HeaderValue, result.InputType);
        }

        [Fact]
        public void CheckQueryForSqlInjection_ReportsWhereTheInputLeavesItsStringLiteral()
        {
            const string input = "x' OR '1'='1";
            var query = "SELECT * FROM users WHERE name = '" + input + "'";

            var result = _agentLib.CheckQueryForSqlInjection(query.IndexOf(input, StringComparison.Ordinal), input.Length, DatabaseType.SqlServer, query);

            Assert.Equal(33UL, result.StartIndex);
            Assert.Equal(36UL, result.BoundaryOverrunIndex);
            Assert.Equal(46UL, result.EndIndex);
            Assert.Equal(47UL, result.InputBoundaryIndex);
        }

        [Fact]
        public void CheckCmdForCmdInjection_ReportsWhereTheInputLeavesItsArgument()
        {
            const string cmd = "ping -c 1 127.0.0.1; cat /etc/hosts";

            var result = _agentLib.CheckCmdForCmdInjection(10, "127.0.0.1; cat".Length, cmd);

            Assert.Equal(10UL, result.StartIndex);
            Assert.Equal(19UL, result.BoundaryOverrunIndex);
            Assert.Equal(24UL, result.EndIndex);
            Assert.Equal(24UL, result.InputBoundaryIndex);
        }

        [Fact]
        public void GetIndexOfChainedCommand_SkipsOperatorsInsideQuotes()
        {
            Assert.Equal(11L, _agentLib.GetIndexOfChainedCommand("echo 'a;b' && ls"));
        }

        [Fact]
        public void DoesCommandContainDangerousPath_SeesAPathHiddenByQuotes()
        {
            Assert.True(_agentLib.DoesCommandContainDangerousPath(@"cmd /C type 'c':\windows\system32\eula.txt"));
        }

        [Fact]
        public void DoesFilePathBypassSecurity_TrailingDotAlwaysAndSystemFileOnlyFromCustomCode()
        {
            Assert.True(_agentLib.DoesFilePathBypassSecurity("uploads/web.config.", false));
            Assert.False(_agentLib.DoesFilePathBypassSecurity("/etc/passwd", false));
            Assert.True(_agentLib.DoesFilePathBypassSecurity("/etc/passwd", true));
        }

        [Fact]
        public void NegativeReturn_RaisesAgentLibExceptionWithTheNativeMessage()
        {
            var error = Assert.Throws<AgentLibException>(() => _agentLib.InitWithOptions(false, ".", (AgentLibLogLevel)7));

            Assert.Equal("InitWithOptions returned an error: unknown log level '7' (expected ERROR, WARN, INFO, DEBUG or TRACE)", error.Message);
            Assert.Contains("telrario_c::init_with_options", error.StackTrace);
        }
    }
}
