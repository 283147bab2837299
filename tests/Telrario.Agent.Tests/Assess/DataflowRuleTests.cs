using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Autofac;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using ControlRule = LanlaTra.Instrumentation.Policy.Dataflow.ControlRule;
using PropagatorRule = LanlaTra.Instrumentation.Policy.Dataflow.PropagatorRule;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;
using TriggerRule = LanlaTra.Instrumentation.Policy.Dataflow.TriggerRule;
using LanlaTra.Instrumentation.Tests;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Control;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Source;
using LanlaTra.Product.Assess.Dataflow.Source.Creation;
using LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Shared.Exclusions;
using LanlaTra.Startup.Platform;
using LanlaTra.Utilities;
using LanlaTra.Utilities.Reflection;
using LanlaTra.Assess.Findings;
using LanlaTra.Product.Assess.Reporting.Conversion;
using LanlaTra.Product.Assess.Reporting.Mutators;
using Telrario.Agent.Tests.TeamServer;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer.ResponseProcessor;
using LanlaTra.Assess.Tests;
using Xunit;

namespace LanlaTra.Product.Assess.Tests
{
    /// <summary>
    /// The embedded policy's rules turned into actions by the Assess factories (resolved the way the
    /// agent's container resolves them), and called as the instrumented methods call them: a request
    /// value is a source, string concatenation and encoders propagate it, and the trigger reports.
    /// </summary>
    [Collection("environment")]
    public class DataflowRuleTests
    {
        private const string Input = "1' OR '1'='1";
        private const string Query = "SELECT * FROM users WHERE id=";

        private static readonly IRuntimeUtil Runtime = new RuntimeUtil(new TestProcessWrap(), new EnvironmentWrap());

        private readonly AgentPolicy _policy = new AgentPolicyBuilder(Runtime).AddAssessRulesFromXml(new PolicyResourceHelper(Runtime).GetPolicyContent()).Build();
        private readonly ReportedFindings _reporter = new ReportedFindings();
        private IVulnerabilityReporter _sink;
        private readonly ExclusionManager _exclusions = new ExclusionManager();
        private readonly AsyncLocalThreadDataContainer _threadDataContainer = new AsyncLocalThreadDataContainer();
        private readonly IContainer _container;

        public DataflowRuleTests()
        {
            var builder = new ContainerBuilder().WithTelrarioConventions();
            builder.RegisterInstance(new TestConfiguration(new Dictionary<string, object>())).As<IConfiguration>();
            builder.RegisterInstance(Runtime).As<IRuntimeUtil>();
            builder.RegisterInstance(_threadDataContainer).As<IThreadDataContainer>();
            builder.RegisterInstance(_reporter).As<IVulnerabilityReporter>();
            builder.RegisterInstance(_exclusions).As<IExclusionManager>();
            builder.RegisterType<EventIdProvider>().As<IEventIdProvider>().SingleInstance();
            builder.RegisterType<SnapshotCreator>().As<ISnapshotCreator>().SingleInstance();
            builder.RegisterType<StackTraceCache>().As<IStackTraceCache>().SingleInstance();
            builder.RegisterType<StackTraceKeyCreator>().As<IStackTraceKeyCreator>().SingleInstance();
            builder.RegisterType<StackFrameResolver>().As<IStackFrameResolver>().SingleInstance();
            builder.RegisterType<DefaultEvaluatorObjectFilter>().As<IEvaluatorObjectFilter>();
            builder.RegisterType<DefaultTraceMapKeyAdapter>().As<IEvaluatorTraceMapKeyAdapter>();
            // The platform parts add the xxe, deserialization, log-injection and crypto evaluators; the rules here use the default one.
            builder.Register(c => new TriggerEvaluatorFactory(c.Resolve<DefaultTriggerEvaluator>(), null, null, null, null, null, null)).As<ITriggerEvaluatorFactory>();
            builder.RegisterType<PathStringAndQueryStringAccessorFactory>().As<IPathStringAndQueryStringAccessorFactory>();
            builder.RegisterType<BeforeTriggerEvaluationFactory>().As<IBeforeTriggerEvaluationFactory>();
            builder.RegisterType<TriggerEventBuilder>().As<ITriggerEventBuilder>();
            builder.RegisterType<VulnerabilityExclusionManager>().As<IVulnerabilityExclusionManager>();
            builder.RegisterType<TraceLookupFactory>().As<ITraceLookupFactory>();
            builder.RegisterType<TraceCreatorFactory>().As<ITraceCreatorFactory>();
            builder.RegisterType<PropagationTraceBuilder>().As<IPropagationTraceBuilder>();
            builder.RegisterType<NvcPropagationTagFilter>().As<INvcPropagationTagFilter>();
            builder.RegisterType<StringInterningHeuristic>().As<IStringInterningHeuristic>();
            builder.RegisterType<AssessContextInserter>().As<IAssessContextInserter>();
            builder.RegisterType<TraceMapFactory>().As<ITraceMapFactory>();
            builder.RegisterType<LoggingExtensions>().As<ILoggingExtensions>();
            builder.RegisterInstance(new SensorsEnvironment(null, null, null)).As<ISensorsEnvironment>();
            _container = builder.Build();
            _sink = _reporter;
        }

        private T R<T>() => _container.Resolve<T>();

        private T Rule<T>(string signature) where T : Rule =>
            _policy.SigRules.OfType<T>().First(r => r.MethodSignature == signature);

        private void StartRequest(string uri)
        {
            var assessContext = new AssessContext(R<ITraceMapFactory>());
            assessContext.HandleRequestStart();
            _threadDataContainer.ThreadData = new ThreadData
            {
                ShouldThreadBeAnalyzed = true,
                AssessContext = assessContext,
                Request = new RequestData("GET", 80, "http", "1.1", uri, "id=" + Input, new ConcurrentDictionary<string, List<string>>(), new ConcurrentDictionary<string, List<string>>()),
                RequestActivity = new RequestActivity()
            };
        }

        /// <summary>
        /// The request's cookie value (built at run time, as a request's text is: interned strings
        /// are never tainted), read through the policy's source rule.
        /// </summary>
        private string ReadCookie()
        {
            var value = new string(Input.ToCharArray());
            var rule = Rule<SourceRule>("System.String Microsoft.AspNetCore.Http.RequestCookieCollection.get_Item(System.String)");
            var action = new SourceAction(rule, null, R<StringSourceStrategy>(), null);
            var context = new DataflowContext(value, null, new object[] { "id" }, null);
            action.Execute(ref context);
            return value;
        }

        private void Propagate(string signature, object returnObject, object thisObject, params object[] args)
        {
            var action = R<PropagatorActionFactory>().Create(Rule<PropagatorRule>(signature));
            var context = new DataflowContext(returnObject, thisObject, args, null);
            action.Execute(ref context);
        }

        private string Concat(string a, string b)
        {
            var result = a + b;
            Propagate("System.String System.String.Concat(System.String,System.String)", result, null, a, b);
            return result;
        }

        private void Call(string signature, params object[] args)
        {
            // Neither a cmd-injection nor a stored-xss rule is used here, so their factories are not given.
            var factory = new TriggerActionFactory(_threadDataContainer, _sink, R<IVulnerabilityExclusionManager>(), R<IStackTraceCache>(),
                R<VulnerabilityBuilder>(), R<XssVulnerabilityBuilder>(), R<ITriggerEvaluatorFactory>(), null,
                R<IBeforeTriggerEvaluationFactory>(), R<ITriggerEventBuilder>(), R<IEventIdProvider>(), R<ISnapshotCreator>(), null);
            var action = factory.Create(Rule<TriggerRule>(signature));
            var context = new DataflowContext(null, null, args, null);
            action.Execute(ref context);
        }

        private const string SqlCommand = "void System.Data.SqlClient.SqlCommand..ctor(System.String)";

        [Fact]
        public void TaintedInputConcatenatedIntoASqlCommandGivesOneSqlInjectionFindingWithItsEvents()
        {
            StartRequest("/search");

            Call(SqlCommand, Concat(Query, ReadCookie()));

            var finding = Assert.Single(_reporter.Findings);
            Assert.Equal("sql-injection", finding.RuleId);
            Assert.Equal(3, finding.Events.Count);
            // The SQL text is tainted from where the input starts in it.
            Assert.Equal(new[] { (Query.Length, EventTag.Untrusted), (Query.Length, EventTag.Xss) }, finding.Events.Last().TagRanges.TagRangeList.Select(r => (r.Start, r.Tag)).Distinct());
        }

        /// <summary>
        /// The agent's reporter hashes the finding, sends it to the server (the stand-in) and keeps
        /// the hash, so the same flow on a later request is not sent again.
        /// </summary>
        [Fact]
        public void TheReporterSendsTheFindingToTheServerOnceForAFlowThatRepeats()
        {
            using var harness = new TeamServerHarness();
            using var client = harness.CreateReportingClient();
            var app = TeamServerHarness.Application("Shop");
            new AppCreateResponseProcessor().Process(app, client.Send(new AppCreateRequest(harness.Server, app, harness.Configuration)));
            var cacheTimes = new TestConfiguration(new Dictionary<string, object>
            {
                ["assess.cache.vulnerability_cache_retain_ms"] = 300_000, ["assess.cache.vulnerability_cache_purge_ms"] = 30_000
            });
            _sink = new VulnerabilityReporter(Array.Empty<IVulnerabilityMutator>(), new FindingHashTable(cacheTimes), client,
                new SensorsEnvironment(harness.Server, null, app), harness.AgentLangUtil, R<EventConverter>());

            StartRequest("/search");
            Call(SqlCommand, Concat(Query, ReadCookie()));
            StartRequest("/search");
            Call(SqlCommand, Concat(Query, ReadCookie()));

            var until = DateTime.UtcNow.AddSeconds(20);
            while ((harness.Messages("/api/ng/traces").Count == 0 || client.GetQueuedCount() > 0) && DateTime.UtcNow < until)
            {
                Thread.Sleep(100);
            }
            var trace = Assert.Single(harness.Messages("/api/ng/traces"));
            Assert.Equal("sql-injection", trace["body"]["ruleId"]?.GetValue<string>());
        }

        private const string ResponseWrite = "System.Threading.Tasks.Task Microsoft.AspNetCore.Http.HttpResponseWritingExtensions.WriteAsync(Microsoft.AspNetCore.Http.HttpResponse,System.String,System.Threading.CancellationToken)";

        /// <summary>
        /// The policy's encoders are HTML and URL ones (its tag lists); the response-writing rule
        /// disallows what they tag, so the encoded value reaches the response unreported while the
        /// raw input is reported.
        /// </summary>
        [Fact]
        public void InputAppendedToAStringBuilderIsTaintedWhereItLandsInTheSqlText()
        {
            StartRequest("/search");
            var input = ReadCookie();
            var builder = new StringBuilder(Query);
            builder.Append(input);
            Propagate("System.Text.StringBuilder System.Text.StringBuilder.Append(System.String)", builder, builder, input);
            var sql = builder.ToString();
            Propagate("System.String System.Text.StringBuilder.ToString()", sql, builder);

            Call(SqlCommand, sql);

            var finding = Assert.Single(_reporter.Findings);
            Assert.Equal(new[] { (Query.Length, Query.Length + Input.Length - 1) }, finding.Events.Last().TagRanges.TagRangeList.Select(r => (r.Start, r.Stop)).Distinct());
        }

        [Fact]
        public void InputAfterAnEncoderThePolicyNamesGivesNoFinding()
        {
            StartRequest("/search");
            var encoder = _policy.SigRules.OfType<ControlRule>().First(r => r.MethodSignature == "System.String System.Net.WebUtility.HtmlEncode(System.String)");
            var input = ReadCookie();
            var encoded = WebUtility.HtmlEncode(input);
            var context = new DataflowContext(encoded, null, new object[] { input }, null);
            R<ControlActionFactory>().Create(encoder).Execute(ref context);

            Call(ResponseWrite, null, encoded, CancellationToken.None);
            Call(ResponseWrite, null, input, CancellationToken.None);

            Assert.Equal(new[] { "reflected-xss" }, _reporter.Findings.Select(f => f.RuleId));
        }

        [Fact]
        public void AUrlExclusionSwitchesTheRuleOffForThatUrlOnly()
        {
            _exclusions.Initialize(new AppExclusionSettings
            {
                UrlExclusions = new List<UrlExclusion>
                {
                    new UrlExclusion { Name = "search page", Modes = new List<string> { "assess" }, AssessmentRules = new List<string> { "sql-injection" }, Urls = new List<string> { "/search" }, MatchStrategy = UrlMatchingStrategy.ONLY }
                }
            });

            StartRequest("/search");
            Call(SqlCommand, Concat(Query, ReadCookie()));
            Assert.Empty(_reporter.Findings);

            StartRequest("/orders");
            Call(SqlCommand, Concat(Query, ReadCookie()));
            Assert.Single(_reporter.Findings);
        }

        [Fact]
        public void AParameterlessCollectionRuleReturningStringsGivesAnAction()
        {
            var policy = new AgentPolicyBuilder(Runtime).AddAssessRulesFromXml("<policy><propagators><method signature=\"System.String[] System.Collections.Specialized.NameValueCollection.get_AllKeys()\" command=\"KEEP\" source=\"O\" target=\"R\" /></propagators></policy>").Build();

            Assert.NotNull(R<PropagatorActionFactory>().Create(policy.SigRules.OfType<PropagatorRule>().Single()));
        }

        [Fact]
        public void ANullObjectIsNotTracked()
        {
            StartRequest("/search");

            Assert.False(_threadDataContainer.ThreadData.AssessContext.TraceMap.IsTracked(null));
        }

        [Fact]
        public void AChangedLastCharacterLosesItsTagLikeAChangedFirstOne()
        {
            var tags = new TagRanges();
            tags.AddTagRange(0, 2, EventTag.Untrusted);

            var last = new TagRanges();
            last.ReplaceChar(tags, "abc", "abd", 0, 3);
            var first = new TagRanges();
            first.ReplaceChar(tags, "abc", "dbc", 0, 3);

            Assert.Equal(new[] { (0, 1) }, last.TagRangeList.Select(r => (r.Start, r.Stop)));
            Assert.Equal(new[] { (1, 2) }, first.TagRangeList.Select(r => (r.Start, r.Stop)));
        }

        [Fact]
        public void ASubsetKeepsOnlyTheTaggedPartOfTheSection()
        {
            var inside = new TagRanges();
            inside.AddTagRange(3, 4, EventTag.Untrusted);
            var across = new TagRanges();
            across.AddTagRange(0, 9, EventTag.Untrusted);

            var fromInside = new TagRanges();
            fromInside.Subset(inside, 2, 6);
            var fromAcross = new TagRanges();
            fromAcross.Subset(across, 2, 3);

            Assert.Equal(new[] { (1, 2) }, fromInside.TagRangeList.Select(r => (r.Start, r.Stop)));
            Assert.Equal(new[] { (0, 2) }, fromAcross.TagRangeList.Select(r => (r.Start, r.Stop)));
        }

        [Fact]
        public void AnIndexedCharacterKeepsOnlyItsOwnTags()
        {
            var source = new AssessEvent { TagRanges = new TagRanges() };
            source.TagRanges.AddTagRange(0, 2, EventTag.Untrusted);
            var tracking = new LanlaTra.Product.Assess.Dataflow.Tracking.TrackingContext();
            tracking.AddTraceForParameter(new AssessTrace(source), 0);
            var command = new LanlaTra.Product.Assess.Dataflow.TagCommands.IndexTagCommand();
            var tagged = new DataflowContext(null, null, new object[] { "abcdef", new Index(1) }, null);
            var untagged = new DataflowContext(null, null, new object[] { "abcdef", new Index(4) }, null);

            Assert.Equal(new[] { (0, 0) }, command.Execute(ref tagged, tracking).TagRangeList.Select(r => (r.Start, r.Stop)));
            Assert.Empty(command.Execute(ref untagged, tracking).TagRangeList);
        }

        [Fact]
        public void AnXmlTextReadersResolverIsFoundOnThisRuntime()
        {
            var resolver = new System.Xml.XmlUrlResolver();
            var reader = new System.Xml.XmlTextReader(new System.IO.StringReader("<a/>")) { XmlResolver = resolver };

            Assert.Same(resolver, new LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors.XmlTextReaderReflector(Runtime).GetResolver(reader));
        }

        [Fact]
        public void AJoinFromAStartIndexTagsEverySeparatorBetweenItsElements()
        {
            var separator = new AssessEvent { TagRanges = new TagRanges() };
            separator.TagRanges.AddTagRange(0, 0, EventTag.Untrusted);
            var tracking = new LanlaTra.Product.Assess.Dataflow.Tracking.TrackingContext();
            tracking.AddTraceForParameter(new AssessTrace(separator), 0);
            var command = new LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands.JoinSubsetTagCommand();
            var context = new DataflowContext(null, null, new object[] { ",", new[] { "a", "b", "c", "d" }, 1, 3 }, null);

            Assert.Equal(new[] { (1, 1), (3, 3) }, command.Execute(ref context, tracking).TagRangeList.Select(r => (r.Start, r.Stop)));
        }

        /// <summary>
        /// Path.Combine adds no separator after a part ending with one and skips an empty part:
        /// "dir/", "" and "in" give "dir/in", so "in" is tagged at 4..5.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ACombinedPathTagsAPartWhereItLandsAfterATrailingSeparatorAndAnEmptyPart(bool asArray)
        {
            var input = new AssessEvent { TagRanges = new TagRanges() };
            input.TagRanges.AddTagRange(0, 1, EventTag.Untrusted);
            var tracking = new LanlaTra.Product.Assess.Dataflow.Tracking.TrackingContext();
            var parts = new[] { "dir" + System.IO.Path.DirectorySeparatorChar, "", "in" };
            if (asArray)
            {
                tracking.AddTraceForCollectionParameter(0, new AssessTrace(input), 2);
            }
            else
            {
                tracking.AddTraceForParameter(new AssessTrace(input), 2);
            }
            var context = new DataflowContext(null, null, asArray ? new object[] { parts } : parts.ToArray<object>(), null);
            var command = new LanlaTra.Product.Assess.Dataflow.TagCommands.JoinCommands.PathCombineTagCommand();

            Assert.Equal(new[] { (4, 5) }, command.Execute(ref context, tracking).TagRangeList.Select(r => (r.Start, r.Stop)));
        }

        [Fact]
        public void AJsonSerializerWithoutATargetTypeIsJudgedByItsTypeNameHandling()
        {
            var validator = new LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNetSerializerValidator();

            Assert.True(validator.IsSafe(new Newtonsoft.Json.JsonSerializer(), null));
            Assert.False(validator.IsSafe(new Newtonsoft.Json.JsonSerializer { TypeNameHandling = Newtonsoft.Json.TypeNameHandling.All }, null));
        }
    }
}
