using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autofac;
using DalteNo;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Registries;
using JalveMex.Registries;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.Model;
using LanlaTra.Registries;
using LanlaTra.Startup;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Telrario.Profiler;
using Telrario.TeamServer.Registries;
using Xunit;

namespace JalveMex.Tests
{
    /// <summary>
    /// The .NET Core agent's callbacks as its start sets them up (the container of the registries
    /// TelrarioStartupFilter adds; the policy from IPolicyProvider, the action map, the sensor
    /// plugins filling the profiler stand-in's delegates, the policy exported to the stand-in), each
    /// called as the profiler's rewritten method calls it, InstrumentationContainer.Call.
    /// </summary>
    public sealed class NetCoreCallbackFixture : IDisposable
    {
        private static readonly string[] Settings =
        {
            "TELRARIO__AGENT__DOTNET__SECRET__INSTRUMENTATION_CONTAINER_CLASS=" + InstrumentationContainer.AssemblyQualifiedName,
            "TELRARIO__ASSESS__ENABLE=true", "TELRARIO__AGENT__ROUTE_COVERAGE__ENABLE=true",
            "TELRARIO_CORECLR_INSTALL_DIRECTORY=" + AppContext.BaseDirectory,
        };

        public NetCoreCallbackFixture()
        {
            foreach (var setting in Settings)
            {
                Environment.SetEnvironmentVariable(setting.Split('=')[0], setting.Substring(setting.IndexOf('=') + 1));
            }

            var builder = new ContainerBuilder().WithTelrarioConventions();
            builder.AddRegistry<CommonRegistry>().AddRegistry<ConfigurationRegistry>().AddRegistry<SensorsRegistry>()
                .AddRegistry<SensorsNetCoreRegistry>().AddRegistry<SemanticSqlAnalysisRegistry>().AddRegistry<MessageClientRegistry>()
                .AddRegistry<TeamServerRegistry>().AddRegistry<MediatorRegistry>().AddRegistry<AssessRegistry>()
                .AddRegistry<ProtectRegistry>().AddRegistry<TelemetryRegistry>();
            builder.RegisterInstance(new StartupContext { ApplicationName = "shop", ApplicationRootPath = AppContext.BaseDirectory });
            Container = builder.Build();

            // ComponentInitializer's and SensorsInitializer's last steps.
            Policy = Container.Resolve<IPolicyProvider>().GetPolicy();
            Container.Resolve<IActionMapCreator>().SetupMap(Policy);
            foreach (var plugin in Container.Resolve<IEnumerable<ISensorPlugin>>())
            {
                plugin.Initialize();
            }

            Container.Resolve<IPolicyExporter>().ExportPolicyToProfiler(Policy);
            ThreadData = Container.Resolve<IThreadDataContainer>();
        }

        public IContainer Container { get; }

        public AgentPolicy Policy { get; }

        public IThreadDataContainer ThreadData { get; }

        /// <summary>The method the policy's callback of this name watches.</summary>
        public CallbackMethodRule Callback(string name) => Policy.SigRules.OfType<CallbackMethodRule>().Single(r => r.Name == name);

        /// <summary>A request under analysis on this thread, as TelrarioMiddleware starts one.</summary>
        public RequestActivity StartRequest()
        {
            var activity = new RequestActivity();
            ThreadData.ThreadData = new ThreadData { ShouldThreadBeAnalyzed = true, RequestActivity = activity };
            return activity;
        }

        public void Dispose()
        {
            Container.Dispose();
            foreach (var setting in Settings)
            {
                Environment.SetEnvironmentVariable(setting.Split('=')[0], null);
            }
        }
    }

    [Collection("environment")]
    public class NetCoreCallbackTests : IClassFixture<NetCoreCallbackFixture>
    {
        private readonly NetCoreCallbackFixture _agent;

        public NetCoreCallbackTests(NetCoreCallbackFixture agent) => _agent = agent;

        public class ShopController : Controller
        {
            public string Add(int id) => "added";
        }

        [Fact]
        public void The_mvc_action_invoker_gives_the_observed_route()
        {
            var rule = _agent.Callback("RouteCoverage_NetCore_Mvc");
            var invokerType = typeof(ControllerContext).Assembly.GetType(rule.SigInfo.ClassType);
            Assert.NotNull(invokerType.GetMethod(rule.SigInfo.MethodName, BindingFlags.Instance | BindingFlags.NonPublic));
            var invoker = RuntimeHelpers.GetUninitializedObject(invokerType);
            var action = new ControllerActionDescriptor { MethodInfo = typeof(ShopController).GetMethod(nameof(ShopController.Add)), ControllerTypeInfo = typeof(ShopController).GetTypeInfo() };
            invokerType.GetField("_controllerContext", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(invoker, new ControllerContext { ActionDescriptor = action });
            var activity = _agent.StartRequest();

            InstrumentationContainer.Call(rule.MethodSignature, invoker, Array.Empty<object>(), () => Task.CompletedTask);

            Assert.True(activity.TryGetSupplementalData(FindingProperties.ObservedRouteSignature, out var signature));
            Assert.Contains("ShopController.Add(System.Int32 id)", signature);
        }
    }
}
