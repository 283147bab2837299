using System.Collections.Generic;
using System.Linq;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Instrumentation.Tests;
using Telrario.Profiler;
using Xunit;

namespace JalveMex.Tests
{
    /// <summary>
    /// At start the agent hands the instrumentation policy to the profiler's library
    /// (PolicyExporter through ExportsHelper, at the path ProfilerPathProvider gives); the profiler
    /// rewrites each watched method to call the agent with the actionId that policy gives it.
    /// </summary>
    public class ProfilerStandInTests
    {
        private sealed class InstallDirectory : ITelrarioDirectoryProvider
        {
            public InstallDirectory(string directory) => InstallDirectorySensors = directory;
            public string InstallDirectorySensors { get; }
            public string DataDirectory => InstallDirectorySensors;
            public string CurrentUserDataDirectory => InstallDirectorySensors;
            public string LogDirectory => InstallDirectorySensors;
            public string InstallDirectoryService => InstallDirectorySensors;
            public string AutoUpdateInstallerDirectory => InstallDirectorySensors;
            public string TelrarioDirectory => InstallDirectorySensors;
            public string CurrentUserTelrarioDirectory => InstallDirectorySensors;
        }

        [Fact]
        public void ThePolicyExportedAtStart_GivesEachWatchedMethodTheActionIdsOfItsRules()
        {
            var runtime = new RuntimeUtil(new TestProcessWrap(), new EnvironmentWrap());
            var config = new TestConfiguration(new Dictionary<string, object> { ["agent.logger.level"] = "INFO" });
            var directories = new InstallDirectory(System.IO.Path.GetDirectoryName(typeof(PolicyExporter).Assembly.Location));
            var policy = new AgentPolicyBuilder(runtime).AddAssessRulesFromXml(new PolicyResourceHelper(runtime).GetPolicyContent()).Build();

            new PolicyExporter(config, runtime, new ExportsHelper(runtime), new ProfilerPathProvider(directories, runtime)).ExportPolicyToProfiler(policy);

            const string sqlCommand = "void System.Data.SqlClient.SqlCommand..ctor(System.String)";
            var trigger = policy.SigRules.OfType<TriggerRule>().First(r => r.GetCommonRuleDetails().MethodSignature == sqlCommand);
            Assert.Equal(new[] { trigger.ActionId }, InstrumentationContainer.ActionIds(sqlCommand).Sensors);
            Assert.Empty(InstrumentationContainer.ActionIds("void Not.Watched()").Sensors);
        }

        [Fact]
        public void AProtectHookWithAGenericType_ReachesTheProfilerUnderItsSignature()
        {
            var runtime = new RuntimeUtil(new TestProcessWrap(), new EnvironmentWrap());
            var config = new TestConfiguration(new Dictionary<string, object> { ["agent.logger.level"] = "INFO" });
            var directories = new InstallDirectory(System.IO.Path.GetDirectoryName(typeof(PolicyExporter).Assembly.Location));
            var policy = new AgentPolicyBuilder(runtime).AddProtectRules().Build();

            new PolicyExporter(config, runtime, new ExportsHelper(runtime), new ProfilerPathProvider(directories, runtime)).ExportPolicyToProfiler(policy);

            Assert.NotEmpty(InstrumentationContainer.ActionIds("System.Collections.Generic.IEnumerable<System.String> System.IO.File.ReadLines(System.String)").Protect);
        }
    }
}
