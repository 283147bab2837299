using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Finding;
using Telrario.TeamServer;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer.ResponseProcessor;
using Xunit;

namespace Telrario.Agent.Tests.TeamServer
{
    /// <summary>
    /// The ng API client (ReportingClient over TeamServerHttpClientWrap and its handlers) against the
    /// TeamServer stand-in.
    /// </summary>
    [Collection("environment")]
    public class ReportingClientTests
    {
        [Fact]
        public void Server_startup_returns_the_features()
        {
            using var harness = new TeamServerHarness(s => s["serverFeatures"]["features"]["logLevel"] = "DEBUG");
            using var client = harness.CreateReportingClient();

            var response = client.Send(new ServerRequest(harness.Server, harness.Configuration));

            Assert.Equal(ResponseStatus.Success, response.Status);
            var features = Assert.IsType<ServerFeatureConfig>(response.TsObject);
            Assert.Equal(LogLevel.DEBUG, features.Features.LogLevel);
            var sent = Assert.Single(harness.Messages("/api/ng/servers"));
            Assert.Equal("test-host", sent["headers"]["Server-Name"].GetValue<string>());
        }

        [Fact]
        public void Application_create_returns_the_settings()
        {
            using var harness = new TeamServerHarness(s =>
                s["applicationSettings"]["settings"]["assessment"] = new JsonObject { ["disabledRules"] = new JsonArray("sql-injection") });
            using var client = harness.CreateReportingClient();
            var app = TeamServerHarness.Application("Shop");

            var response = client.Send(new AppCreateRequest(harness.Server, app, harness.Configuration));
            var settings = new AppCreateResponseProcessor().Process(app, response);

            Assert.True(app.ShouldBeAnalyzed);
            Assert.Equal(new[] { "sql-injection" }, settings.Assess.DisabledRules);
        }

        [Fact]
        public void Conflict_on_application_create_archives_the_application_and_stops_reporting()
        {
            using var harness = new TeamServerHarness(s => s["archivedApplications"] = new JsonArray("Shop"));
            using var client = harness.CreateReportingClient();

            var response = client.Send(new AppCreateRequest(harness.Server, TeamServerHarness.Application("Shop"), harness.Configuration));
            var later = client.Send(new ServerRequest(harness.Server, harness.Configuration));

            Assert.Equal(ResponseStatus.AppArchived, response.Status);
            Assert.True(harness.Archived.IsArchived);
            Assert.Equal(ResponseStatus.Failure, later.Status);
            Assert.Empty(harness.Messages("/api/ng/servers"));
        }

        [Fact]
        public void Unauthorized_answer_stops_sending()
        {
            using var harness = new TeamServerHarness(s =>
                s["answers"] = new JsonArray(new JsonObject { ["path"] = "/Telrario/api/ng/servers", ["status"] = 401 }));
            using var client = harness.CreateReportingClient();

            var response = client.Send(new ServerRequest(harness.Server, harness.Configuration));
            var later = client.Send(new ServerRequest(harness.Server, harness.Configuration));

            Assert.Equal(ResponseStatus.AuthenticationError, response.Status);
            Assert.Equal(ResponseStatus.Failure, later.Status);
            Assert.Single(harness.Messages("/api/ng/servers"));
        }

        [Fact]
        public void Unauthorized_answer_to_server_update_is_an_authentication_error()
        {
            using var harness = new TeamServerHarness(s =>
                s["answers"] = new JsonArray(new JsonObject { ["path"] = "/", ["status"] = 401 }));
            using var client = harness.CreateReportingClient();

            var response = client.Send(new ServerUpdateRequest(harness.Server, new global::DalteNo.TeamServerMessages.ServerSupplementalData.ServerSupplementalData()));

            Assert.Equal(ResponseStatus.AuthenticationError, response.Status);
        }

        [Fact]
        public void Body_over_3000_bytes_goes_gzipped()
        {
            var tags = new string('t', 5000);
            using var harness = new TeamServerHarness(extraYaml: "server:\n  tags: " + tags + "\n");
            using var client = harness.CreateReportingClient();

            client.Send(new ServerRequest(harness.Server, harness.Configuration));

            var sent = Assert.Single(harness.Messages("/api/ng/servers"));
            Assert.Equal("gzip", sent["headers"]["Content-Encoding"].GetValue<string>());
            Assert.Equal(tags, sent["body"]["tags"].GetValue<string>());
        }

        [Fact]
        public void Preflight_sends_only_the_messages_named_in_its_answer()
        {
            using var harness = new TeamServerHarness();
            using var client = harness.CreateReportingClient();
            var app = TeamServerHarness.Application("Shop");
            new AppCreateResponseProcessor().Process(app, client.Send(new AppCreateRequest(harness.Server, app, harness.Configuration)));

            Assert.Null(client.Send(Trace(harness, app, "sql-injection", 11)));
            WaitFor(() => harness.Messages("/api/ng/traces").Count == 1);
            client.Send(Trace(harness, app, "sql-injection", 11));
            client.Send(Trace(harness, app, "reflected-xss", 22));
            WaitFor(() => harness.Messages("/api/ng/preflight").Count == 2 && client.GetQueuedCount() == 0);
            Thread.Sleep(500);

            var hashes = harness.Messages("/api/ng/traces").Select(m => m["headers"]["Report-Hash"].GetValue<string>());
            Assert.Equal(new[] { "11", "22" }, hashes);
        }

        private static TraceRequest Trace(TeamServerHarness harness, SensorsApplicationInfo app, string rule, long hash)
        {
            return new TraceRequest(harness.Server, app, new FindingDTM { RuleId = rule, Hash = hash, ApplicationName = app.AppName }, harness.AgentLangUtil);
        }

        private static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!condition() && DateTime.UtcNow < until)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }
}
