using System;
using System.Linq;
using DalteNo.Telemetry.Clients;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.Agent.Tests.TeamServer;
using Xunit;

namespace Telrario.Agent.Tests.DalteNo
{
    [Collection("environment")]
    public class TelemetryClientTests
    {
        [Fact]
        public void Telemetry_client_posts_measurements_to_the_configured_address()
        {
            using var harness = new TeamServerHarness(extraYaml: "agent:\n  dotnet:\n    secret:\n      telemetry_url: {url}\n");
            var client = new TelemetryClientFactory(new RuntimeUtil(null, new EnvironmentWrap()), harness.Configuration).Create();

            var response = client.SubmitMeasurement("startup", new[] { new SubmitMeasurementPayLoad(DateTimeOffset.UtcNow, "agent-1") }).GetAwaiter().GetResult();

            Assert.True(response.IsSuccessStatusCode);
            var sent = Assert.Single(harness.Messages("/api/v1/telemetry/metrics/startup"));
            Assert.StartsWith("TelrarioNetCoreAgent/", sent["headers"]["User-Agent"].GetValue<string>());
            Assert.Equal("agent-1", sent["body"][0]["instance"].GetValue<string>());
        }
    }
}
