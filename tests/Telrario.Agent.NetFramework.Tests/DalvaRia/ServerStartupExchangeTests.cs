using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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
        private readonly string _messages = Path.Combine(Path.GetTempPath(), "dalvaria-ts-" + Guid.NewGuid().ToString("N"));
        private readonly int _port;
        private readonly string _settings = Path.Combine(Path.GetTempPath(), "dalvaria-ts-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly Process _standIn;

        public ServerStartupExchangeTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Security.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            string dll = Directory.GetFiles(Path.Combine(root, "stubs", "TeamServer", "bin"), "TeamServer.StandIn.dll", SearchOption.AllDirectories).First();
            // The stand-in answers 409 to an application named "archived".
            File.WriteAllText(_settings, File.ReadAllText(Path.Combine(root, "stubs", "TeamServer", "settings.json")).Replace("\"archivedApplications\": []", "\"archivedApplications\": [\"archived\"]"));
            _standIn = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {_port} --messages \"{_messages}\" --settings \"{_settings}\"") { UseShellExecute = false });
            for (int i = 0; i < 100 && !Listening(); i++)
            {
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            _standIn.Kill();
            _standIn.WaitForExit();
            Directory.Delete(_messages, true);
            File.Delete(_settings);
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
            var sent = Directory.GetFiles(_messages).Select(File.ReadAllText).Single();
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
            var sent = Directory.GetFiles(_messages).Select(File.ReadAllText).ToList();
            Assert.Contains(sent, m => m.Contains("/Telrario/api/ng/traces") && m.Contains("compilation-debug"));
            Assert.Contains(sent, m => m.Contains("/Telrario/api/ng/activity/application") && m.Contains("ASP.NET"));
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
                    { "api.url", $"http://127.0.0.1:{_port}" },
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

        private bool Listening()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, _port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
