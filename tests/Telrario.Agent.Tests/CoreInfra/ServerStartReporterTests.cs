using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.TeamServerMessages;
using LanlaTra.Startup;
using LanlaTra.Startup.Platform;
using Telrario.Agent.Tests.TeamServer;
using Telrario.TeamServer;
using Xunit;

namespace Telrario.Agent.Tests.CoreInfra
{
    /// <summary>
    /// The startup's server report (ServerStartReporter) over the real TeamServer client against
    /// the TeamServer stand-in.
    /// </summary>
    [Collection("environment")]
    public class ServerStartReporterTests
    {
        [Fact]
        public void Server_start_report_stores_the_returned_features_and_updates_the_configuration_source()
        {
            using var harness = new TeamServerHarness(s => s["serverFeatures"]["features"]["logLevel"] = "DEBUG");
            using var communication = new TeamServerCommunication(harness.CreateReportingClient());
            var environment = new SensorsEnvironment(harness.Server, null, TeamServerHarness.Application("shop"));
            var serverFeatures = new ServerFeaturesValueSource();
            var changes = 0;
            serverFeatures.SourceChanged += (sender, args) => changes++;

            var featureConfig = new ServerStartReporter(harness.Configuration, environment, communication, serverFeatures).Send().GetAwaiter().GetResult();

            Assert.NotNull(featureConfig);
            Assert.Equal(LogLevel.DEBUG, featureConfig.Features.LogLevel);
            Assert.Same(featureConfig, harness.Server.FeatureConfig);
            Assert.Equal(1, changes);
        }
    }
}
