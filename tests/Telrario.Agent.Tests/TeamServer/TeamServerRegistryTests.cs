using System;
using System.Linq;
using System.Threading;
using Autofac;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Model;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages.AppUpdate;
using MediatR;
using Telrario.TeamServer;
using Telrario.TeamServer.Registries;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer.ResponseProcessor;
using Xunit;

namespace Telrario.Agent.Tests.TeamServer
{
    /// <summary>
    /// The server clients as the Autofac registries (TeamServerRegistry, MediatorRegistry) join
    /// them, reporting to the TeamServer stand-in.
    /// </summary>
    [Collection("environment")]
    public class TeamServerRegistryTests
    {
        [Fact]
        public void Registered_communication_sends_the_application_update_with_its_libraries_after_preflight()
        {
            using var harness = new TeamServerHarness(extraYaml: "agent:\n  dotnet:\n    secret:\n      should_connect: true\n");
            var builder = new ContainerBuilder().WithTelrarioConventions();
            builder.RegisterInstance(harness.Configuration).As<IConfiguration>();
            builder.RegisterInstance(harness.AgentLangUtil).As<IAgentLangUtil>();
            builder.RegisterInstance(harness.Archived).As<IAppArchivedHandler>();
            // What DalteNo's registries add in the agent's start.
            builder.RegisterType<global::DalteNo.Wrappers.PeriodicTimerEventScheduler>().As<IPeriodicTimerEventScheduler>();
            builder.RegisterModule<TeamServerRegistry>();
            builder.RegisterModule<MediatorRegistry>();
            using var container = builder.Build();

            Assert.NotNull(container.Resolve<IMediator>());
            var communication = Assert.IsType<TeamServerCommunication>(container.Resolve<ITeamServerCommunication>());
            var app = TeamServerHarness.Application("Shop");
            new AppCreateResponseProcessor().Process(app, communication.SendRequestAndWaitForResponse(new AppCreateRequest(harness.Server, app, harness.Configuration)));

            var assembly = AssemblyDefinition.CreateFromProfilerAssemblyInfo(new AssemblyUpdateAssembly
            {
                Id = 1, Name = "xunit.core", Version = "2.0", TotalClasses = 40, UsedClasses = new[] { "Xunit.FactAttribute" },
                Modules = new[] { new AssemblyUpdateAssemblyModule { Id = 1, Path = typeof(FactAttribute).Assembly.Location } }
            }, AppContext.BaseDirectory);
            var update = new ApplicationUpdateDTM { Libraries = new[] { new LibraryDTM(assembly) }.ToList(), Timestamp = 1 };
            communication.EnqueueRequest(new AppUpdateRequest(harness.Server, app, update, ".NET"));

            for (int i = 0; i < 100 && harness.Messages("/api/ng/update/application").Count == 0; i++)
            {
                Thread.Sleep(100);
            }

            var library = Assert.Single(harness.Messages("/api/ng/update/application"))["body"]["libraries"][0];
            Assert.Equal("xunit.core.dll", library["file"].GetValue<string>());
            Assert.Equal(40, library["classCount"].GetValue<int>());
            Assert.Equal(1, library["usedClassCount"].GetValue<int>());
            Assert.Equal(40, library["hash"].GetValue<string>().Length);
            Assert.Single(harness.Messages("/api/ng/preflight"));
        }
    }
}
