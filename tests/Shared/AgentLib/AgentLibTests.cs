using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Telrario.AgentLib.Tests
{
    /// <summary>
    /// Each AgentLibModule call once, through the native rules engine's stand-in
    /// (stubs/telrario_c), loaded from runtimes/linux-*/native as AgentLibSearcher finds it.
    /// The engine's log settings are process-wide, so these tests share one collection.
    /// </summary>
    [Collection("AgentLib")]
    public class AgentLibTests
    {
        private readonly AgentLibModule _agentLib = new AgentLibModule();

        public AgentLibTests()
        {
            _agentLib.Init();
        }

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
            _agentLib.ChangeLogSettings(false);

            Assert.Contains("[INFO] initialized, log level INFO", File.ReadAllText(Path.Combine(dir, "telrario_c.log")));
        }

        [Fact]
        public void ChangeLogSettings_RaisesTheLevelSoEvaluationsAreLogged()
        {
            var dir = NewLogDir();
            _agentLib.InitWithOptions(true, dir, AgentLibLogLevel.Warn);
            _agentLib.EvaluateInput("before", InputType.ParameterValue, RuleTypes.SqlInjection, EvalOptions.None);
            _agentLib.ChangeLogSettings(true, AgentLibLogLevel.Debug);
            _agentLib.EvaluateInput("after", InputType.ParameterValue, RuleTypes.SqlInjection, EvalOptions.None);
            _agentLib.ChangeLogSettings(false);

            var lines = File.ReadAllLines(Path.Combine(dir, "telrario_c.log"));
            Assert.Single(lines, l => l.StartsWith("[DEBUG] evaluate_input:"));
        }

        [Fact]
        public void EvaluateInput_ReportsOnlyTheRuleTheInputTrips()
        {
            var results = _agentLib.EvaluateInput("x' OR 1=1 --", InputType.ParameterValue,
                RuleTypes.SqlInjection | RuleTypes.ReflectedXss | RuleTypes.CmdInjection, EvalOptions.None);

            var result = Assert.Single(results);
            Assert.Equal(RuleType.SqlInjection, result.RuleType);
            Assert.Equal(InputType.ParameterValue, result.InputType);
            Assert.Equal(90, result.Score);
        }

        [Fact]
        public void EvaluateHeaderInput_NamesTheScannerInAUserAgent()
        {
            var results = _agentLib.EvaluateHeaderInput("User-Agent", "sqlmap/1.7.2#stable", RuleTypes.BotBlocker, EvalOptions.None);

            var result = Assert.Single(results);
            Assert.Equal(RuleType.BotBlocker, result.RuleType);
            Assert.Equal(InputType.HeaderValue, result.InputType);
            Assert.Equal("sqlmap", Encoding.UTF8.GetString(result.MatchedIds).TrimEnd('\0'));
        }

        [Fact]
        public void EvaluateInputBatch_ReportsEachFindingWithItsInput()
        {
            var inputs = new[]
            {
                new EvaluateInputBatchItem("x' OR 1=1 --", "q", InputType.ParameterValue),
                new EvaluateInputBatchItem("plain words", "name", InputType.ParameterValue),
                new EvaluateInputBatchItem("sqlmap/1.7", "User-Agent", InputType.HeaderValue),
            };

            var results = _agentLib.EvaluateInputBatch(inputs, RuleTypes.SqlInjection | RuleTypes.BotBlocker, EvalOptions.None);

            Assert.Equal(2, results.Count);
            Assert.Equal("q", results[0].Input.Key);
            Assert.Equal(RuleType.SqlInjection, results[0].RuleType);
            Assert.Equal(new[] { "or" }, results[0].MatchedIds);
            Assert.Equal("sqlmap/1.7", results[1].Input.Value);
            Assert.Equal(InputType.HeaderValue, results[1].Input.Type);
            Assert.Equal(RuleType.BotBlocker, results[1].RuleType);
            Assert.Equal(new[] { "sqlmap" }, results[1].MatchedIds);
        }

        [Fact]
        public void EvaluateGroupedBatch_ReportsFindingsAndATimingPerInputAndRule()
        {
            var inputs = new[]
            {
                new EvaluateInputBatchItem("<script>alert(1)</script>", "a", InputType.ParameterValue),
                new EvaluateInputBatchItem("fine", "b", InputType.ParameterValue),
                new EvaluateInputBatchItem("Nikto/2.5", "User-Agent", InputType.HeaderValue),
            };

            var results = _agentLib.EvaluateGroupedBatch(inputs, RuleTypes.ReflectedXss | RuleTypes.BotBlocker, EvalOptions.None);

            Assert.Equal(2, results.Findings.Count);
            var xss = results.Findings.Single(f => f.RuleType == RuleType.ReflectedXss);
            Assert.Equal("<script>alert(1)</script>", xss.Value);
            Assert.Equal(InputType.ParameterValue, xss.Type);
            var bot = results.Findings.Single(f => f.RuleType == RuleType.BotBlocker);
            Assert.Equal("Nikto/2.5", bot.Value);
            Assert.Equal(new[] { "nikto" }, bot.MatchedIds);
            Assert.Equal(
                new[] { "<script>alert(1)</script> ReflectedXss", "<script>alert(1)</script> BotBlocker", "fine ReflectedXss", "fine BotBlocker", "Nikto/2.5 ReflectedXss", "Nikto/2.5 BotBlocker" },
                results.Timings.Select(t => t.Value + " " + t.RuleType));
            Assert.All(results.Timings, t => Assert.True(t.Nanoseconds >= 0));
        }

        [Fact]
        public void CheckQueryForSqlInjection_ReportsWhereTheInputLeavesItsStringLiteral()
        {
            const string input = "x' OR '1'='1";
            var query = "SELECT * FROM users WHERE name = '" + input + "'";

            var result = _agentLib.CheckQueryForSqlInjection(34, input.Length, DatabaseType.SqlServer, query);

            Assert.Equal(33UL, result.StartIndex);
            Assert.Equal(36UL, result.BoundaryOverrunIndex);
            Assert.Equal(46UL, result.EndIndex);
            Assert.Equal(47UL, result.InputBoundaryIndex);
            Assert.Null(_agentLib.CheckQueryForSqlInjection(34, 3, DatabaseType.SqlServer, "SELECT * FROM users WHERE name = 'bob'"));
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

        [Fact]
        public void BatchFindingSerializer_MaxSizeHoldsEveryIdOffset()
        {
            var finding = new AgentLibFlatbuffersBatch.Finding { matched_ids = Enumerable.Repeat(string.Empty, 100).ToList() };
            var buffer = new byte[AgentLibFlatbuffersBatch.Finding.Serializer.GetMaxSize(finding)];

            AgentLibFlatbuffersBatch.Finding.Serializer.Write(buffer, finding);

            Assert.Equal(100, AgentLibFlatbuffersBatch.Finding.Serializer.Parse(buffer).matched_ids.Count);
        }

        [Fact]
        public void InputsSerializers_MaxSizeHoldsEveryStringOffset()
        {
            var batch = new AgentLibFlatbuffersBatch.Inputs { input_keys = Enumerable.Repeat(string.Empty, 100).ToList(), input_values = Enumerable.Repeat(string.Empty, 100).ToList() };
            var batchBuffer = new byte[AgentLibFlatbuffersBatch.Inputs.Serializer.GetMaxSize(batch)];
            var grouped = new AgentLibFlatbuffersGroupedBatch.Inputs { inputs = Enumerable.Repeat(string.Empty, 100).ToList() };
            var groupedBuffer = new byte[AgentLibFlatbuffersGroupedBatch.Inputs.Serializer.GetMaxSize(grouped)];

            AgentLibFlatbuffersBatch.Inputs.Serializer.Write(batchBuffer, batch);
            AgentLibFlatbuffersGroupedBatch.Inputs.Serializer.Write(groupedBuffer, grouped);

            Assert.Equal(100, AgentLibFlatbuffersBatch.Inputs.Serializer.Parse(batchBuffer).input_values.Count);
            Assert.Equal(100, AgentLibFlatbuffersGroupedBatch.Inputs.Serializer.Parse(groupedBuffer).inputs.Count);
        }

        [Fact]
        public void EvaluateInputBatch_ReportsANativeErrorAsAgentLibException()
        {
            var bindings = new Bindings();
            Assert.Equal(0, bindings.Init(new AgentLibSearcher().ResolveLibraryPath()));
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
            try
            {
                Assert.Throws<AgentLibException>(() => bindings.EvaluateInputBatch(buffer, 4, out _, out _));
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
