using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Autofac;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Registries;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using JalveMex.Registries;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Registries;
using LanlaTra.Startup.Platform;
using LanlaTra.Utilities;
using Telrario.Agent.Tests.TeamServer;
using Telrario.TeamServer.Registries;
using Xunit;

namespace LanlaTra.Product.Protect.Tests
{
    /// <summary>
    /// The protect manager, its rules and hook builders as the agent's start registers them
    /// (SensorsRegistry with the registries the ASP.NET Core start loads beside it).
    /// </summary>
    [Collection("environment")]
    public class ProtectContainerTests
    {
        [Fact]
        public void StartContainerBlocksSqlInjectionInBlockingMode()
        {
            Environment.SetEnvironmentVariable("TELRARIO__PROTECT__ENABLE", "true");
            Environment.SetEnvironmentVariable("TELRARIO__PROTECT__RULES__SQL-INJECTION__MODE", "block");
            try
            {
                var reports = new ProtectReports();
                var builder = new ContainerBuilder().WithTelrarioConventions();
                builder.AddRegistry<CommonRegistry>().AddRegistry<ConfigurationRegistry>().AddRegistry<SensorsRegistry>()
                    .AddRegistry<SemanticSqlAnalysisRegistry>().AddRegistry<TelemetryRegistry>().AddRegistry<ProtectRegistry>()
                    .AddRegistry<TeamServerRegistry>().AddRegistry<MediatorRegistry>();
                // What the host's own registries add, and the test's security log.
                builder.RegisterType<AsyncLocalThreadDataContainer>().As<IThreadDataContainer>().SingleInstance();
                builder.RegisterInstance(new SensorsEnvironment(new SqlInjectionRequestTests.ServerInfo(), null, TeamServerHarness.Application("Shop"))).As<ISensorsEnvironment>();
                builder.RegisterInstance(reports).As<IProtectLogsManager>().As<IHttpUtility>();
                using var container = builder.Build();
                // Every rule SensorsRegistry registers resolves.
                Assert.Equal(12, container.Resolve<IEnumerable<IConfigurableProtectRule>>().Count());
                var manager = container.Resolve<IProtectManager>();
                manager.Initialize(new ProtectSettings(new ProtectFeatures { Enabled = true }), new AppProtectSettings { ProtectionRules = new List<ProtectionRule> { new ProtectionRule { Id = "sql-injection", Mode = ProtectionMode.BLOCKING } } });
                var id = "1' OR '1'='1";
                var threadData = new ThreadData { Request = RequestData.CreateForTesting("GET", "http://127.0.0.1/user?id=" + id, parameters: new Dictionary<string, string> { ["id"] = id }), ProtectContext = new ProtectContext() };
                container.Resolve<IThreadDataContainer>().ThreadData = threadData;
                var protectInfo = ProtectInfo.Create(threadData);
                manager.OnRequestStart(protectInfo);
                manager.OnParametersResolved(protectInfo, new (string, IList<string>)[] { ("id", new[] { id }) });

                // As ProtectEventController picks a rule's handler: the first hook builder that has one.
                var rule = new ProtectHookMethodRule("sql-injection", "System.Data.SqlClient.SqlCommand.ExecuteReader()");
                var enter = container.Resolve<IProtectHookBuilder[]>().Select(h => h.GetMethodEnterHandlerForRule(rule)).First(h => h != null);
                var context = new DataflowContext { ThisObject = new SqlCommand(), ParamArray = new object[] { "SELECT * FROM users WHERE id = '" + id + "'" } };
                Assert.Throws<AttackBlockedException>(() => enter.Enter(ref context));
                Assert.Equal("sql-injection", Assert.Single(reports.SecurityLog));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TELRARIO__PROTECT__ENABLE", null);
                Environment.SetEnvironmentVariable("TELRARIO__PROTECT__RULES__SQL-INJECTION__MODE", null);
            }
        }
    }
}
