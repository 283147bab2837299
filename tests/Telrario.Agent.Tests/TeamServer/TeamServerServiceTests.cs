using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Autofac;
using DalteNo.Wrappers;
using MediatR;
using Telrario.TeamServer.Clients.TeamServer;
using Telrario.TeamServer.RestEase;
using Telrario.TeamServer.Services;
using Telrario.TeamServer.Services.Commands;
using Telrario.TeamServer.Utilities;
using Xunit;

namespace Telrario.Agent.Tests.TeamServer
{
    /// <summary>
    /// The agents/v1.0 client (TeamServerService sending MediatR commands through the RestEase
    /// ITeamServerClient) against the TeamServer stand-in.
    /// </summary>
    [Collection("environment")]
    public class TeamServerServiceTests
    {
        [Fact]
        public async Task Too_many_requests_with_Retry_After_backs_off()
        {
            using var harness = new TeamServerHarness(s => s["answers"] = new JsonArray(
                new JsonObject { ["path"] = "/Telrario/agents/v1.0/routes", ["status"] = 429, ["retryAfter"] = 30 }));
            // The factory keeps an IRuntimeUtil it never reads.
            var clientFactory = new TeamServerClientFactory(harness.HttpClientFactory, new Base64UrlSerializer(), harness.Configuration, null,
                harness.AgentLangUtil, new TeamServerResponseDeserializer());
            var clientCache = new TeamServerClientCache(clientFactory);
            var builder = new ContainerBuilder();
            builder.RegisterInstance(clientCache).As<ITeamServerClientCache>();
            builder.RegisterType<SendObservedRoute.Handler>().AsImplementedInterfaces();
            using var container = builder.Build();
            var clock = new StoppedClock();
            var service = new TeamServerService(clientFactory, clientCache, new Mediator((IServiceProvider)container), harness.Notifier,
                harness.Archived, clock, new TeamServerCompressionConfigurator(), new TeamServerArchiveResponseHelper());
            var command = new SendObservedRoute.Command("test-host", "/srv", "Kestrel", ".NET", "Shop", "/Shop", "session",
                new[] { new SendObservedRoute.Source("id", "PARAMETER") }, "Shop.Controllers.Home.Index()", "GET", "/home");

            await service.ProcessCommandAsync(new TeamServerService.QueuedCommand(command, harness.Archived));

            var sent = Assert.Single(harness.Messages("/observed"));
            Assert.Equal(new[] { "test-host", "/srv", "Kestrel", ".NET", "Shop" }, sent["pathValues"].AsArray().Select(v => v.GetValue<string>()));
            Assert.False(service.CanDequeueCommands);
            clock.Advance(TimeSpan.FromSeconds(29));
            Assert.False(service.CanDequeueCommands);
            clock.Advance(TimeSpan.FromSeconds(2));
            Assert.True(service.CanDequeueCommands);
        }

        private sealed class StoppedClock : IClockWrap
        {
            private DateTimeOffset _now = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

            public DateTimeOffset Now() => _now;

            public DateTimeOffset UtcNow() => _now;

            public void Advance(TimeSpan time) => _now += time;
        }
    }
}
