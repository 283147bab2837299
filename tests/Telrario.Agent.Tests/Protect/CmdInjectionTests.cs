using LanlaTra.Product.Shared.Exclusions;
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Instrumentation.Tests;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Tests;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.Rules.CmdInjection;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using Xunit;

namespace LanlaTra.Product.Protect.Tests
{
    /// <summary>
    /// A command built from request input that chains a second command, as the chained-commands
    /// rule sees it when the application starts a process during the request.
    /// </summary>
    public class CmdInjectionTests
    {
        private readonly ProtectReports _reports = new ProtectReports();

        private void StartProcess(ProtectionMode mode, string arguments)
        {
            var threads = new AsyncLocalThreadDataContainer();
            threads.ThreadData = new ThreadData
            {
                Request = RequestData.CreateForTesting("GET", "http://127.0.0.1/ping", parameters: new Dictionary<string, string> { ["host"] = arguments })
            };
            _reports.Mode = mode;
            var rule = new CmdInjectionSemanticChainedCommandsProtectRule(AssessTestConfig.Create(), threads, _reports, new RuleExclusionManager(new ExclusionManager()), _reports, _reports, _reports, null);
            rule.Configure();
            rule.OnCommandExecuted("ping", arguments, Array.Empty<ProtectionRuleSampleStackTraceElement>());
        }

        [Fact]
        public void BlockingModeStopsTheCommandAndReportsIt()
        {
            Assert.Throws<AttackBlockedException>(() => StartProcess(ProtectionMode.BLOCKING, "127.0.0.1; cat /etc/passwd"));

            var (ruleId, sample, result) = Assert.Single(_reports.Samples);
            Assert.Equal(("cmd-injection-semantic-chained-commands", RuleAttackResult.Blocked), (ruleId, result));
            Assert.True(sample.Blocked);
        }

        [Fact]
        public void MonitorModeReportsAndLetsTheCommandRun()
        {
            StartProcess(ProtectionMode.MONITORING, "127.0.0.1 | nc 10.0.0.1 80");

            var (_, sample, result) = Assert.Single(_reports.Samples);
            Assert.Equal(RuleAttackResult.Exploited, result);
            Assert.False(sample.Blocked);
        }

        [Fact]
        public void InputSpanningTwoWordsOfTheCommandIsReported()
        {
            var context = new ProtectContext();
            context.SaveInput("cmd-injection", new UserInputDTM { Type = UserInputType.PARAMETER_VALUE, Name = "name", Value = "lo wo" }, new List<string>());
            var threads = new AsyncLocalThreadDataContainer();
            threads.ThreadData = new ThreadData { Request = RequestData.CreateForTesting("GET", "http://127.0.0.1/greet"), ProtectContext = context };
            _reports.Mode = ProtectionMode.MONITORING;
            var rule = new CmdInjectionInputTracingProtectRule(AssessTestConfig.Create(), new RuntimeUtil(new TestProcessWrap(), new EnvironmentWrap()), threads, _reports,
                new RuleExclusionManager(new ExclusionManager()), _reports, null, new RegexFactory(AssessTestConfig.Create()), _reports, null);
            rule.Configure();

            rule.OnCommandExecuted("echo", "hello world", Array.Empty<ProtectionRuleSampleStackTraceElement>());

            Assert.Equal("cmd-injection", Assert.Single(_reports.Samples).RuleId);
        }

        [Fact]
        public void ABlankParameterIsNotTakenForTheCommand()
        {
            var threads = new AsyncLocalThreadDataContainer();
            threads.ThreadData = new ThreadData
            {
                Request = RequestData.CreateForTesting("POST", "http://127.0.0.1/ping", parameters: new Dictionary<string, string> { ["note"] = "   " }),
                ProtectContext = new ProtectContext()
            };
            _reports.Mode = ProtectionMode.MONITORING;
            var rule = new CmdInjectionCommandBackdoorsProtectRule(threads, _reports, new ExclusionManager(), new RuleExclusionManager(new ExclusionManager()), _reports, _reports);
            rule.Configure();

            rule.OnCommandExecuted("ping", "-c 1 127.0.0.1", Array.Empty<ProtectionRuleSampleStackTraceElement>());

            Assert.Empty(_reports.Samples);
        }

        [Fact]
        public void MonitorModeReportsACommandOfAppCodeReadingASystemFileAsExploited()
        {
            var threads = new AsyncLocalThreadDataContainer();
            threads.ThreadData = new ThreadData { Request = RequestData.CreateForTesting("GET", "http://127.0.0.1/hosts") };
            _reports.Mode = ProtectionMode.MONITORING;
            var rule = new PathTraversalSemanticFileSecurityBypassProtectRule(AssessTestConfig.Create(), threads, _reports, new RuleExclusionManager(new ExclusionManager()), null, _reports, _reports, null);
            rule.Configure();

            rule.OnCommandExecuted("cat", "/etc/hosts", new[] { new ProtectionRuleSampleStackTraceElement("ShopApp.Reports", "Show", "Reports.cs", 12) });

            var (ruleId, _, result) = Assert.Single(_reports.Samples);
            Assert.Equal(("path-traversal-semantic-file-security-bypass", RuleAttackResult.Exploited), (ruleId, result));
        }

        [Fact]
        public void HarmlessArgumentsPass()
        {
            StartProcess(ProtectionMode.BLOCKING, "127.0.0.1 -c 1");

            Assert.Empty(_reports.Samples);
        }

        [Fact]
        public void AWindowsCommandEndingWithAnOperatorIsTokenized()
        {
            var boundaries = new WindowsShellCommandTokenizer("dir &&").Tokenize();

            Assert.Equal(new[] { 0, 3, 4 }, boundaries);
        }
    }
}
