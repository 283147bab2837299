using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Autofac;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Wrappers;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Instrumentation.Tests;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Tests;
using LanlaTra.Product.Protect.AgentLib;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.RequestLifecycleListeners;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.Rules.CmdInjection;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Product.Protect.Rules.SqlInjection;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Taggers;
using LanlaTra.Product.Protect.Rules.Xss;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Product.Shared;
using LanlaTra.Product.Shared.BodyParsing;
using LanlaTra.Product.Shared.Exclusions;
using LanlaTra.Startup.Platform;
using LanlaTra.Telemetry.Performance;
using LanlaTra.Utilities;
using Telrario.TeamServer.Interfaces;
using Xunit;

namespace LanlaTra.Product.Protect.Tests
{
    /// <summary>
    /// A request parameter carrying SQL injection goes through ProtectManager and its attack listener
    /// (the SQL injection rule keeps it) and then reaches a SqlCommand through DbQueryExecuteEnter;
    /// likewise path traversal reaching a file open, and reflected XSS; and, with the native rules library
    /// switched on, a request through the AgentLib listener.
    /// </summary>
    [Collection("environment")]
    public class SqlInjectionRequestTests : IDisposable
    {
        private const string ProtectKey = "TELRARIO__PROTECT__ENABLE";
        private const string AgentLibKey = "TELRARIO__AGENT__DOTNET__FEATURE_FLAGS__ENABLE_AGENT_LIB";
        private readonly ProtectReports _reports = new ProtectReports();
        private readonly IContainer _container;

        public SqlInjectionRequestTests()
        {
            Environment.SetEnvironmentVariable(ProtectKey, "true");
            var builder = new ContainerBuilder().WithTelrarioConventions();
            builder.RegisterInstance(AssessTestConfig.Create()).As<IConfiguration>();
            builder.RegisterInstance(_reports).AsImplementedInterfaces();
            builder.RegisterInstance(new SensorsEnvironment(new ServerInfo { FeatureConfig = Signatures() }, null, null)).As<ISensorsEnvironment>();
            builder.RegisterType<AsyncLocalThreadDataContainer>().As<IThreadDataContainer>().SingleInstance();
            builder.RegisterType<SqlInjectionInputTracingProtectRule>().As<IConfigurableProtectRule>().As<ISqlInjectionInputTracingProtectRule>().SingleInstance();
            builder.RegisterType<PathTraversalInputTracingProtectRule>().As<IConfigurableProtectRule>().As<IPathTraversalInputTracingProtectRule>().SingleInstance();
            builder.RegisterType<PathTraversalSemanticFileSecurityBypassProtectRule>().As<IPathTraversalSemanticFileSecurityBypassProtectRule>().SingleInstance();
            builder.RegisterType<XssInputTracingProtectRule>().As<IConfigurableProtectRule>().SingleInstance();
            builder.RegisterType<CmdInjectionInputTracingProtectRule>().AsSelf().As<IConfigurableProtectRule>().SingleInstance();
            builder.RegisterType<TelrarioDirectoryProvider>().As<ITelrarioDirectoryProvider>();
            builder.RegisterType<SemanticSqlRulesProcessor>().As<ISemanticSqlRulesProcessor>().SingleInstance();
            // The SQL Server dialect (generated T-SQL parser) stays out of the build: no dialects here.
            builder.Register(c => new SemanticSqlAnalyzer(new List<ISqlSemanticDialect>(), null, new List<ISqlTagger>())).As<ISemanticSqlAnalyzer>();
            builder.RegisterType<ExecuteSemanticAnalysisDecider>().As<IExecuteSemanticAnalysisDecider>();
            builder.RegisterType<ProtectRuleCollection>().SingleInstance();
            builder.RegisterType<ProtectManager>().SingleInstance();
            builder.RegisterType<AttackListenerFactory>().As<IAttackListenerFactory>().SingleInstance();
            builder.RegisterType<BotBlockingHandler>().As<IBotBlockingHandler>();
            builder.RegisterType<IpDenylistHandler>().As<IIpDenylistHandler>();
            builder.RegisterType<VirtualPatchHandler>().As<IVirtualPatchHandler>();
            builder.RegisterType<StructuredDataInputParser>().As<IStructuredDataInputParser>();
            builder.RegisterType<PropAndFieldInfoCache>().As<IPropAndFieldInfoCache>();
            builder.RegisterType<LanlaTra.Product.Protect.Resources.SearcherSettingsLoader>().As<DalteNo.Protect.Resources.ISearcherSettingsLoader>();
            builder.RegisterType<ProtectFeaturesEvaluator>().As<IProtectFeaturesEvaluator>();
            builder.RegisterType<ProtectAgentLibWrapperFactory>().As<IProtectAgentLibWrapperFactory>();
            builder.RegisterType<ProtectAgentLibWrapper>().As<IProtectAgentLib>();
            builder.RegisterType<ProbeAnalysisQueue>().As<IProbeAnalysisQueue>();
            builder.RegisterType<PerformanceTracker>().As<IPerformanceTracker>();
            builder.RegisterType<TelrarioMiniProfilerSensorProvider>().As<ITelrarioMiniProfilerSensorProvider>();
            builder.RegisterType<WrappedTimingConfig>().As<IWrappedTimingConfig>();
            builder.RegisterType<ExclusionManager>().As<IExclusionManager>();
            builder.RegisterType<RuleExclusionManager>().As<IRuleExclusionManager>();
            builder.RegisterType<StackTraceProvider>().As<IStackTraceProvider>();
            // The test configuration has no converter for the stack trace setting (an enum): the cache gets its default.
            builder.Register(c => new StackTraceCache(c.Resolve<IStackTraceKeyCreator>(), c.Resolve<IStackFrameResolver>(), new TestConfiguration(new Dictionary<string, object>())))
                .As<IStackTraceCache>().SingleInstance();
            builder.RegisterInstance(new RuntimeUtil(new TestProcessWrap(), new EnvironmentWrap())).As<IRuntimeUtil>();
            builder.RegisterType<StackTraceKeyCreator>().As<IStackTraceKeyCreator>();
            builder.RegisterType<StackFrameResolver>().As<IStackFrameResolver>();
            _container = builder.Build();
        }

        // The rule definitions Telrario sends with the server features: one signature each for path traversal and reflected XSS.
        private static ServerFeatureConfig Signatures() => new ServerFeatureConfig { Features = new Features { Protect = new ProtectFeatures { RuleDefinitions = new List<ProtectRuleDefinition>
        {
            new ProtectRuleDefinition { Name = "path-traversal", Keywords = new List<KeywordSearcher>(), Patterns = new List<PatternSearcher> { new PatternSearcher { Id = "12", Pattern = @"\.\.[/\\]", Score = ImpactScore.HIGH } } },
            new ProtectRuleDefinition { Name = "reflected-xss", Keywords = new List<KeywordSearcher>(), Patterns = new List<PatternSearcher> { new PatternSearcher { Id = "1", Pattern = "<script", Score = ImpactScore.CRITICAL } } }
        } } } };

        public void Dispose()
        {
            _container.Dispose();
            Environment.SetEnvironmentVariable(ProtectKey, null);
            Environment.SetEnvironmentVariable(AgentLibKey, null);
        }

        private ProtectContext Request(ProtectionMode mode, string ruleIds, string name, string value, Dictionary<string, string> headers = null)
        {
            _reports.Mode = mode;
            var manager = _container.Resolve<ProtectManager>();
            manager.Initialize(new ProtectSettings(new ProtectFeatures { Enabled = true }), new AppProtectSettings { ProtectionRules = ruleIds.Split(',').Select(id => new ProtectionRule { Id = id, Mode = mode }).ToList() });
            var protectContext = new ProtectContext();
            var threadData = new ThreadData
            {
                Request = RequestData.CreateForTesting("GET", "http://127.0.0.1/user?" + name + "=" + value, headers, new Dictionary<string, string> { [name] = value }),
                ProtectContext = protectContext
            };
            _container.Resolve<IThreadDataContainer>().ThreadData = threadData;
            var protectInfo = ProtectInfo.Create(threadData);
            manager.OnRequestStart(protectInfo);
            manager.OnParametersResolved(protectInfo, new (string, IList<string>)[] { (name, new[] { value }) });
            return protectContext;
        }

        private void RequestWithQuery(ProtectionMode mode, string id)
        {
            Request(mode, "sql-injection", "id", id);

            var enter = new DbQueryExecuteEnter(_container.Resolve<ISqlInjectionInputTracingProtectRule>(),
                _container.Resolve<ISemanticSqlRulesProcessor>(), _container.Resolve<IExecuteSemanticAnalysisDecider>());
            var context = new DataflowContext { ThisObject = new SqlCommand(), ParamArray = new object[] { "SELECT * FROM users WHERE id = '" + id + "'" } };
            enter.Enter(ref context);
        }

        [Fact]
        public void BlockingModeStopsTheQueryAndReportsIt()
        {
            Assert.Throws<AttackBlockedException>(() => RequestWithQuery(ProtectionMode.BLOCKING, "1' OR '1'='1"));

            var (ruleId, sample, result) = Assert.Single(_reports.Samples);
            Assert.Equal(("sql-injection", RuleAttackResult.Blocked), (ruleId, result));
            Assert.Equal("1' OR '1'='1", sample.Input.Value);
        }

        /// <summary>The injection that reached the query is reported once, exploited, also at the request's end; with or without the native rules library.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MonitorModeReportsAndLetsTheQueryRun(bool agentLib)
        {
            Environment.SetEnvironmentVariable(AgentLibKey, agentLib ? "true" : null);
            RequestWithQuery(ProtectionMode.MONITORING, "1' OR '1'='1");
            _container.Resolve<ProtectManager>().OnRequestEnd(ProtectInfo.Create(_container.Resolve<IThreadDataContainer>().ThreadData), null);

            Assert.Equal(RuleAttackResult.Exploited, Assert.Single(_reports.Samples).Result);
        }

        [Fact]
        public void BlockingModeStopsPathTraversalAtTheFileOpenAndReportsIt()
        {
            Request(ProtectionMode.BLOCKING, "path-traversal", "file", "../../etc/passwd");
            var enter = new FileOpenEnter(_container.Resolve<IPathTraversalInputTracingProtectRule>(), _container.Resolve<IPathTraversalSemanticFileSecurityBypassProtectRule>());

            Assert.Throws<AttackBlockedException>(() =>
            {
                var context = new DataflowContext { ParamArray = new object[] { "/var/www/files/../../etc/passwd" } };
                enter.Enter(ref context);
            });
            var (ruleId, sample, result) = Assert.Single(_reports.Samples);
            Assert.Equal(("path-traversal", RuleAttackResult.Blocked), (ruleId, result));
            Assert.Equal("../../etc/passwd", sample.Input.Value);
        }

        [Fact]
        public void BlockingModeStopsReflectedXssAndReportsIt()
        {
            Assert.Throws<AttackBlockedException>(() => Request(ProtectionMode.BLOCKING, "reflected-xss", "q", "<script>alert(1)</script>"));

            var (ruleId, sample, result) = Assert.Single(_reports.Samples);
            Assert.Equal(("reflected-xss", RuleAttackResult.Blocked), (ruleId, result));
            Assert.Equal("<script>alert(1)</script>", sample.Input.Value);
        }

        [Fact]
        public void WithTheNativeRulesLibraryABenignRequestPassesAndAChainedCommandIsFoundAndBlocked()
        {
            // The SQL injection rule takes the URI row (no name), the command injection rule the parameter and the header.
            Environment.SetEnvironmentVariable(AgentLibKey, "true");
            var headers = new Dictionary<string, string> { ["X-Client"] = "monitor" };
            var benign = Request(ProtectionMode.BLOCKING, "sql-injection,cmd-injection", "host", "127.0.0.1", headers);
            var attack = Request(ProtectionMode.BLOCKING, "sql-injection,cmd-injection", "host", "127.0.0.1; cat /etc/passwd", headers);

            Assert.IsType<AgentLibAttackListener>(_container.Resolve<IAttackListenerFactory>().Create());
            Assert.Empty(benign.GetInputs("cmd-injection"));
            Assert.True(Assert.Single(attack.GetInputs("cmd-injection")).ConfirmedAttack);
            Assert.Throws<AttackBlockedException>(() => _container.Resolve<CmdInjectionInputTracingProtectRule>()
                .OnCommandExecuted("ping", "127.0.0.1; cat /etc/passwd", Array.Empty<ProtectionRuleSampleStackTraceElement>()));
            var (ruleId, _, result) = Assert.Single(_reports.Samples);
            Assert.Equal(("cmd-injection", RuleAttackResult.Blocked), (ruleId, result));
        }

        internal class ServerInfo : IRequestServerInfo
        {
            public event EventHandler<FeatureConfigUpdatedArgs> FeatureConfigUpdated { add { } remove { } }
            public string ServerType => "test";
            public string ServerPath => "/";
            public string ServerName => "test";
            public DateTime ServerActivityLastUpdate { get; set; }
            public ServerFeatureConfig FeatureConfig { get; set; }
        }
    }
}
