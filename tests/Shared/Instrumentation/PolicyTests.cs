using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Instrumentation.Profiler;
using Xunit;

namespace LanlaTra.Instrumentation.Tests
{
    /// <summary>
    /// The embedded policy as the agent's start loads it: PolicyResourceHelper picks the resource for the
    /// runtime, AgentPolicyBuilder parses it and adds the protect hooks, PolicyExporter hands it to the profiler.
    /// </summary>
    public class PolicyTests
    {
        private static readonly IRuntimeUtil Runtime = new RuntimeUtil(new TestProcessWrap(), new EnvironmentWrap());

        private static AgentPolicy BuildAgentPolicy()
        {
            var policyXml = new PolicyResourceHelper(Runtime).GetPolicyContent();
            return new AgentPolicyBuilder(Runtime).AddAssessRulesFromXml(policyXml).AddProtectRules().Build();
        }

        [Fact]
        public void EmbeddedPolicy_ParsesIntoSourcesPropagatorsTriggersAndProtectHooks()
        {
            var policy = BuildAgentPolicy();

            // PolicyResourceHelper picks PolicyNetCore.xml under .NET Core and Policy.xml under .NET Framework.
            var querySource = Runtime.NetCore ? "Microsoft.AspNetCore.Http.QueryCollection.get_Item" : "System.Web.HttpRequest.get_QueryString";
            var source = policy.SigRules.OfType<SourceRule>().Single(r => r.MethodSignature.Contains(querySource));
            Assert.Equal(DalteNo.TeamServerMessages.Finding.Event.InputOriginSourceType.QUERYSTRING, source.SourceType);
            Assert.Contains(DalteNo.Policy.Dataflow.EventTag.Untrusted, source.Tags);

            var concat = policy.SigRules.OfType<PropagatorRule>().Single(r => r.MethodSignature == "System.String System.String.Concat(System.String,System.String)");
            Assert.Equal(TagCommand.CONCAT, concat.Command);
            Assert.Equal(2, concat.Sources.Length);

            var sqlTrigger = policy.SigRules.OfType<TriggerRule>().First(r => r.Name == "sql-injection");
            Assert.True(sqlTrigger.Parameters.Single().RequiresTracked);
            Assert.Contains(DalteNo.Policy.Dataflow.EventTag.SqlEncoded, sqlTrigger.Parameters[0].DisallowedTags);

            Assert.Contains(policy.SigRules.OfType<ControlRule>(), r => r.Name == "html-encoders");
            Assert.NotEmpty(policy.ProtectRules.OfType<ProtectHookMethodRule>());
        }

        [Fact]
        public void MalformedPolicy_IsReportedAsPolicyFileException()
        {
            Assert.Throws<PolicyFileException>(() => new AgentPolicyBuilder(Runtime).AddAssessRulesFromXml("<policy><sources>"));
        }

        [Fact]
        public void LaterPolicy_ReplacesTheRuleOfTheSameMethod()
        {
            const string first = "<policy><propagators><method signature=\"System.String System.String.Trim()\" command=\"KEEP\" source=\"O\" target=\"R\" /></propagators></policy>";
            const string second = "<policy><sources><method signature=\"System.String System.String.Trim()\" target=\"R\" tags=\"UNTRUSTED\" /></sources></policy>";

            var policy = new AgentPolicyBuilder(Runtime).AddAssessRulesFromXml(first).AddAssessRulesFromXml(second).Build();

            Assert.IsType<SourceRule>(Assert.Single(policy.SigRules));
        }

        [Fact]
        public void ExportedPolicy_ReachesTheProfilerAsInstrumentationXmlFollowedByItsConfig()
        {
            var policy = BuildAgentPolicy();
            var profiler = new RecordingProfilerExports();
            var config = new TestConfiguration(new Dictionary<string, object> { ["agent.logger.level"] = "DEBUG" });

            new PolicyExporter(config, Runtime, profiler, new FixedProfilerPath()).ExportPolicyToProfiler(policy);

            Assert.Equal(Runtime.NetFramework ? "ClrInitializeRejitProfiler" : "CoreClrInitializeRejitProfiler", profiler.ExportName);
            var configStart = profiler.ReceivedXml.IndexOf("<config>", StringComparison.Ordinal);
            var instrumentation = XElement.Parse(profiler.ReceivedXml.Substring(0, configStart));
            Assert.Contains(instrumentation.Element("sensors").Elements("method"),
                m => (string)m.Attribute("signature") == "System.String System.String.Concat(System.String,System.String)");
            Assert.NotEmpty(instrumentation.Element("rasp").Element("hook-methods").Elements("m"));
            Assert.Equal("DEBUG", (string)XElement.Parse(profiler.ReceivedXml.Substring(configStart)).Element("settings").Element("setting").Attribute("value"));
        }

        [Fact]
        public void ProfilerRejectingThePolicy_IsReportedAsReJitInitializationException()
        {
            var profiler = new RecordingProfilerExports { Accept = false };

            Assert.Throws<ReJitInitializationException>(() =>
                new PolicyExporter(null, Runtime, profiler, new FixedProfilerPath()).ExportPolicyToProfiler(BuildAgentPolicy()));
        }

        /// <summary>
        /// The native profiler's ReJIT export, as PolicyExporter looks it up through IExportsHelper.
        /// </summary>
        private sealed class RecordingProfilerExports : IExportsHelper
        {
            public bool Accept { get; set; } = true;
            public string ExportName { get; private set; }
            public string ReceivedXml { get; private set; }

            public T GetExportedMethodPointer<T>(string modulePath, string methodName) where T : Delegate
            {
                ExportName = methodName;
                return (T)Delegate.CreateDelegate(typeof(T), this, nameof(Initialize));
            }

            private bool Initialize(string instrumentationXml)
            {
                ReceivedXml = instrumentationXml;
                return Accept;
            }
        }

        internal sealed class FixedProfilerPath : IProfilerPathProvider
        {
            public string ProfilerPath => "/opt/telrario/profiler.so";
        }
    }
}
