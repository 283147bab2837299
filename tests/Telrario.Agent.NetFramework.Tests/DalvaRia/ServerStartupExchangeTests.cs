using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalteNo.CommonConfig;
using DalteNo.CommonConfig.Providers;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Wrappers;
using NordaRel;
using NordaRel.Requests;
using NordaRel.ResponseProcessor;
using SelmeVo.DataStructures;
using Xunit;
using ZalriDex;

namespace Telrario.Agent.NetFramework.Tests.DalvaRia
{
    /// <summary>
    /// The server startup that DalvaRia's ServerStartup and FileAnalysis send, through the classes
    /// the program joins (CommonConfig Config, ZalriDex server info and logs, NordaRel
    /// TeamServerCommunication and ServerRequest), against the TeamServer stand-in run as a process.
    /// </summary>
    public class ServerStartupExchangeTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn();

        public void Dispose()
        {
            _standIn.Dispose();
        }

        [Fact]
        public void ServerStartupReturnsTheServerFeatures()
        {
            var config = CreateConfig();
            var serverInfo = new AzureAppServiceServerInfo(config, new EnvironmentWrap());

            using (var communication = CreateCommunication(config))
            {
                var response = communication.SendRequestAndWaitForResponse(new ServerRequest(serverInfo, config));

                Assert.Equal(ResponseStatus.Success, response.Status);
                var features = Assert.IsType<ServerFeatureConfig>(response.TsObject);
                Assert.True(features.Success);
            }
            var sent = _standIn.Received.Single();
            Assert.Contains("/Telrario/api/ng/servers/", sent);
            Assert.Contains("\"API-Key\":\"key\"", sent);
        }

        [Fact]
        public void AcceptedApplicationCreateMarksTheApplicationForAnalysis()
        {
            var application = CreateApplication("orders", out var response);

            Assert.True(AppCreateResponseProcessor.UpdateAppWithTeamServerResponse(application, response, out var message));
            Assert.Equal(string.Empty, message);
            Assert.Equal(ApplicationStatus.ShouldBeAnalyzed, application.Status);
            Assert.NotNull(application.CreationSettings);
        }

        [Fact]
        public void ArchivedApplicationIsNotAnalyzed()
        {
            var application = CreateApplication("archived", out var response);

            Assert.False(AppCreateResponseProcessor.UpdateAppWithTeamServerResponse(application, response, out _));
            Assert.Equal(ApplicationStatus.Archived, application.Status);
        }

        [Fact]
        public void FindingAndTechnologiesReachTheServer()
        {
            var application = CreateApplication("orders", out _);
            var config = (Config)Config.Instance;
            var serverInfo = new AzureAppServiceServerInfo(config, new EnvironmentWrap());
            var finding = new FindingDTM { RuleId = "compilation-debug", Hash = 42, ApplicationName = application.AppName };
            var activity = new AppActivityRequestJson { Inventory = new InventoryActivity { Technologies = new List<string> { "ASP.NET" }, ActivityDurationMs = 1000 }, MillisecondsSinceLastUpdate = 1000 };

            using (var communication = CreateCommunication(config))
            {
                System.Threading.Tasks.Task.WaitAll(
                    communication.SendRequest(new TraceRequest(serverInfo, application, finding)),
                    communication.SendRequest(new AppActivityRequest(serverInfo, application, activity)));
            }
            var sent = _standIn.Received;
            Assert.Contains(sent, m => m.Contains("/Telrario/api/ng/traces") && m.Contains("compilation-debug"));
            Assert.Contains(sent, m => m.Contains("/Telrario/api/ng/activity/application") && m.Contains("ASP.NET"));
        }

        [Fact]
        public void LocalClientServerActivityJobTakesTheFeaturesTheServerAnswers()
        {
            var config = CreateConfig();
            var configuration = new LanlaTra.Instrumentation.Tests.TestConfiguration(new Dictionary<string, object> { { "server.name", "local-client" } });
            var serverInfo = new Telrario.LocalClient.AzureAppServiceServerInfo(configuration, new EnvironmentWrap());
            var environment = new Telrario.LocalClient.LocalClientEnvironment(serverInfo, null, configuration, new AppInfo(configuration, "/srv/w3wp.exe", "/orders", "/srv/orders", "orders", "orders"), new EnvironmentWrap(), null);

            using (var communication = CreateCommunication(config))
            {
                serverInfo.FeatureConfig = (ServerFeatureConfig)communication.SendRequestAndWaitForResponse(new ServerRequest(serverInfo, config)).TsObject;
                var job = new Telrario.LocalClient.SendServerActivityJob(environment, configuration, communication);
                // The heartbeat goes out once 30 s of ticks have added up, not before.
                job.DelegateMethod(29999);
                Assert.Equal(0, serverInfo.ConfigVersion);
                job.DelegateMethod(1);
            }

            Assert.Equal(1, serverInfo.ConfigVersion);
            Assert.True(serverInfo.FeatureConfig.Success);
            Assert.Single(_standIn.Received, m => m.Contains("/Telrario/api/ng/activity/server"));
        }

        private LocalClientApplicationInfo CreateApplication(string name, out TeamServerResponse response)
        {
            var config = CreateConfig();
            var serverInfo = new AzureAppServiceServerInfo(config, new EnvironmentWrap());
            var application = new LocalClientApplicationInfo(config, new EnvironmentWrap(), new AppInfo(null, "/srv/w3wp.exe", "/" + name, "/srv/" + name, name, name), null);
            using (var communication = CreateCommunication(config))
            {
                response = communication.SendRequestAndWaitForResponse(new AppCreateRequest(serverInfo, application));
            }
            return application;
        }

        private Config CreateConfig()
        {
            return (Config)Config.Initialize(new CachingConfigProvider(new DataStructureFactory(), new PrioritizedConfigProvider(new List<IConfigProvider>
            {
                new InternalCodeConfigProvider(Path.GetTempPath(), new Dictionary<string, string>
                {
                    { "api.url", _standIn.Url },
                    { "api.api_key", "key" },
                    { "api.user_name", "user" },
                    { "api.service_key", "service" },
                    { "server.name", "dalvaria-test" }
                }),
                new DefaultConfigProvider()
            })));
        }

        private static TeamServerCommunication CreateCommunication(Config config)
        {
            return new TeamServerCommunication(new WriteTeamServerRequestLogToNormalLog(config), new WriteTeamServerConnectionStatusToNormalLog(), config, ".NET");
        }
    }
}
