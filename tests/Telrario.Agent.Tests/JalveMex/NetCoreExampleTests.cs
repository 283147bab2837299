using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Telrario.Agent.Tests.TeamServer;
using Telrario.Profiler;
using Xunit;

namespace JalveMex.Tests
{
    /// <summary>
    /// The ASP.NET Core example (examples/netcore) started in-process as its Main starts it: its
    /// host builder calls TelrarioStartupEntryPoints, the agent's settings (TELRARIO_CONFIG_PATH)
    /// point at the TeamServer stand-in, and the profiler's part comes from stubs/Profiler.
    /// The agent starts once per process, so the tests share one app.
    /// </summary>
    public sealed class NetCoreExampleFixture : IDisposable
    {
        public NetCoreExampleFixture()
        {
            // The application's protect rules come from the server: command injection, SQL injection and
            // path traversal in blocking mode, with the rule definition path traversal's input check needs.
            Server = new TeamServerHarness(
                s =>
                {
                    s["applicationSettings"]["settings"]["defend"]["protectionRules"] = new JsonArray(new[] { "cmd-injection", "sql-injection", "path-traversal" }
                        .Select(id => (JsonNode)new JsonObject { ["id"] = id, ["mode"] = "BLOCKING" }).ToArray());
                    s["serverFeatures"]["features"]["defend"]["ruleDefinitionList"] = new JsonArray(new JsonObject { ["name"] = "path-traversal", ["keywords"] = new JsonArray(),
                        ["patterns"] = new JsonArray(new JsonObject { ["id"] = "dot-dot-slash", ["value"] = @"\.\.[/\\]", ["score"] = "HIGH" }) });
                },
                "application:\n  name: NetCoreExample\nserver:\n  name: example-server\n" +
                "agent:\n  dotnet:\n    feature_flags:\n      enable_azure_functions_nonhttp_support: true\n    secret:\n      instrumentation_container_class: " + InstrumentationContainer.AssemblyQualifiedName + "\n" +
                "  polling:\n    app_update_ms: 10000\n" +
                "assess:\n  enable: true\nprotect:\n  enable: true\n");
            Environment.SetEnvironmentVariable("TELRARIO_CONFIG_PATH", Path.Combine(Path.GetDirectoryName(Server.MessagesDirectory), "telrario_security.yaml"));
            // The agent starts once per process, so it starts here as in an Azure Functions host
            // (AzureFunctionsTests.cs); it reads these variables once, at its start.
            var runtime = Environment.GetEnvironmentVariable("FUNCTIONS_WORKER_RUNTIME");
            var version = Environment.GetEnvironmentVariable("FUNCTIONS_EXTENSION_VERSION");
            Environment.SetEnvironmentVariable("FUNCTIONS_WORKER_RUNTIME", "dotnet");
            Environment.SetEnvironmentVariable("FUNCTIONS_EXTENSION_VERSION", "~4");
            try
            {
                App = NetCoreExample.Program.Build(0);
                App.StartAsync().GetAwaiter().GetResult();
            }
            finally
            {
                Environment.SetEnvironmentVariable("FUNCTIONS_WORKER_RUNTIME", runtime);
                Environment.SetEnvironmentVariable("FUNCTIONS_EXTENSION_VERSION", version);
            }
            Client = new HttpClient { BaseAddress = new Uri(App.Urls.First()) };
        }

        public TeamServerHarness Server { get; }

        public WebApplication App { get; }

        public HttpClient Client { get; }

        /// <summary>Waits until the stand-in has received a message whose path ends so.</summary>
        public bool Received(string pathEnd, Func<System.Text.Json.Nodes.JsonObject, bool> match = null)
        {
            for (var i = 0; i < 300; i++)
            {
                if (Server.Messages(pathEnd).Any(m => match == null || match(m)))
                {
                    return true;
                }

                Thread.Sleep(200);
            }

            return false;
        }

        public void Dispose()
        {
            Client.Dispose();
            App.StopAsync().GetAwaiter().GetResult();
            Server.Dispose();
            Environment.SetEnvironmentVariable("TELRARIO_CONFIG_PATH", null);
        }
    }

    [Collection("environment")]
    public partial class NetCoreExampleTests : IClassFixture<NetCoreExampleFixture>
    {
        private readonly NetCoreExampleFixture _app;

        public NetCoreExampleTests(NetCoreExampleFixture app) => _app = app;

        [Fact]
        public void The_application_reaches_the_stand_in()
        {
            Assert.Equal("x", _app.Client.GetStringAsync("/sql?name=x").Result.Split('\'')[1]);

            Assert.True(_app.Received("/api/ng/servers"), "server startup");
            Assert.True(_app.Received("/applications/create"), "application create");
            Assert.True(_app.Received("/observed"), "observed routes");
            Assert.True(_app.Received("/update/application", m => m.ToJsonString().Contains("libraries")), "libraries");
        }
    
        [Fact]
        public void Tainted_input_reaching_the_sql_command_gives_a_finding()
        {
            _app.Client.GetStringAsync("/sql?name=tainted").Wait();

            Assert.True(_app.Received("/traces", m => m.ToJsonString().Contains("sql-injection")), "sql-injection trace");
        }
    
        [Fact]
        public void An_attack_input_is_blocked_in_blocking_mode()
        {
            var safe = _app.Client.GetAsync("/run?arg=hello").Result;
            var attack = _app.Client.GetAsync("/run?arg=" + Uri.EscapeDataString("hello; cat /etc/passwd")).Result;

            // The protect hook throws AttackBlockedException before the process starts; the agent
            // lets it end the request.
            Assert.Equal("ran echo", safe.Content.ReadAsStringAsync().Result);
            Assert.Equal(System.Net.HttpStatusCode.InternalServerError, attack.StatusCode);
            Assert.DoesNotContain("ran echo", attack.Content.ReadAsStringAsync().Result);
        }

        [Theory]
        [InlineData("/sql?name=", "x' OR '1'='1")]
        [InlineData("/file?name=", "../../../../etc/passwd")]
        public void Sql_injection_and_path_traversal_are_blocked_in_blocking_mode(string route, string attack)
        {
            // The routes answer 200 on their own, also where the file is missing.
            Assert.Equal(System.Net.HttpStatusCode.InternalServerError, _app.Client.GetAsync(route + Uri.EscapeDataString(attack)).Result.StatusCode);
        }

        [Fact]
        public void Request_xml_read_by_a_document_with_a_resolver_gives_an_xxe_finding()
        {
            Assert.Equal("hi", _app.Client.GetStringAsync("/xml?doc=" + Uri.EscapeDataString("<!DOCTYPE a [<!ENTITY e \"hi\">]><a>&e;</a>")).Result);

            Assert.True(_app.Received("/traces", m => m.ToJsonString().Contains("\"xxe\"")), "xxe trace");
        }
    }
}
