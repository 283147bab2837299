using System.Collections.Generic;
using System.Linq;
using Autofac;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Registries;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model;
using LanlaTra.Product.Assess;
using LanlaTra.Registries;
using LanlaTra.Startup;
using LanlaTra.Startup.Platform;
using LanlaTra.Startup.Platform.Server;
using Xunit;

namespace LanlaTra.Instrumentation.Tests.Instr
{
    /// <summary>
    /// The sensors' start as the host container joins them (its conventions and SensorsRegistry, plus what a
    /// platform's registry adds): the policy from IPolicyProvider, the action map, then the event controller
    /// filling the profiler's delegate fields, as ComponentInitializer calls them; an instrumented call then
    /// reaches its rule's action.
    /// </summary>
    [Collection("SensorContainer")]
    public class SensorRegistryDispatchTests
    {
        [Fact]
        public void The_container_built_from_SensorsRegistry_fills_the_delegates_and_a_source_call_reaches_its_rule()
        {
            var calls = new List<string>();
            var builder = new ContainerBuilder().WithTelrarioConventions();
            builder.AddRegistry<CommonRegistry>().AddRegistry<SensorsRegistry>();
            builder.RegisterInstance(new TestConfiguration(new Dictionary<string, object>
            {
                ["agent.dotnet.secret.instrumentation_container_class"] = typeof(EventControllerCommonTests.SensorContainer).AssemblyQualifiedName,
                ["assess.enable"] = true,
                ["assess.disabled_rules"] = new string[0],
            })).As<IConfiguration>();
            builder.RegisterInstance(new SensorsEnvironment(new UnifiedServerInfo("test", "/", "test"), null, null)).As<ISensorsEnvironment>();
            builder.RegisterType<AsyncLocalThreadDataContainer>().As<IThreadDataContainer>().SingleInstance();
            // In the platform's place (its IDataflowActionCreator): records the rule each call reaches.
            builder.RegisterInstance(new EventControllerCommonTests.RecordingActionCreator(calls, new PropagatorScope())).As<IDataflowActionCreator>();

            using (var container = builder.Build())
            {
                var policy = container.Resolve<IPolicyProvider>().GetPolicy();
                container.Resolve<IActionMapCreator>().SetupMap(policy);
                var eventController = container.Resolve<ICallbackDelegateProvider>();
                Assert.IsType<EventControllerCommon>(eventController);
                ((ISensorPlugin)eventController).Initialize();
                var assessContext = container.Resolve<IAssessContext>();
                assessContext.HandleRequestStart();
                container.Resolve<IThreadDataContainer>().ThreadData = new ThreadData { ShouldThreadBeAnalyzed = true, AssessContext = assessContext };

                Assert.True(EventControllerCommonTests.SensorContainer.TryEnterScopeDelegate());
                EventControllerCommonTests.SensorContainer.SensorEventDelegate(policy.SigRules.OfType<SourceRule>().First().ActionId, "tainted", null, new object[] { "id" }, null);
                EventControllerCommonTests.SensorContainer.LeaveScopeDelegate();
            }

            Assert.Equal(new[] { "SourceRule:id:tainted:scoped=True" }, calls);
        }
    }
}
