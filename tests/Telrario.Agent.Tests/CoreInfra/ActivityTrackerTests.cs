using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Telemetry;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.SCA;
using LanlaTra.Startup.Platform;
using LanlaTra.Telemetry.Data;
using Telrario.TeamServer;
using Xunit;

namespace Telrario.Agent.Tests.CoreInfra
{
    /// <summary>
    /// The inventory part of the application activity message, built from the requests and
    /// components the agent saw during one period.
    /// </summary>
    public class ActivityTrackerTests
    {
        private static RequestData Request(string uri)
        {
            return new RequestData("GET", 80, "http", "1.1", uri, string.Empty,
                new ConcurrentDictionary<string, List<string>>(), new ConcurrentDictionary<string, List<string>>());
        }

        [Fact]
        public void Activity_period_reports_what_was_seen_and_reset_starts_a_new_period()
        {
            var appInfo = new SensorsApplicationInfo("app", "/", "/srv/app", null, null, null, null, null, null, null, null, null);
            var environment = new SensorsEnvironment(null, null, appInfo);
            var tracker = new ApplicationActivityTracker(
                null,
                new AppFrameworkVersionTracker(new AssemblyVersionFinder(), new StatusReportDynamicTags()),
                environment,
                null,
                new AssemblyTracker(environment));

            foreach (var (uri, agent) in new[] { ("/orders", "Firefox"), ("/orders", "Firefox"), ("/cart", null) })
            {
                tracker.RecordRequestStart();
                tracker.RecordRequestEnd(Request(uri), new RequestActivity(), agent, null, null);
            }
            tracker.RecordRequestEnd(null, new RequestActivity(), "Ignored", null, null);
            tracker.AddWsComponent("http://127.0.0.1:8080/svc");

            var inventory = tracker.ActivityPeriod_GetInventory();

            Assert.Equal(3, inventory.RequestCount);
            Assert.Equal(new[] { "Firefox" }, inventory.Browsers);
            Assert.Equal(2, inventory.Urls.Count);
            var ws = Assert.Single(inventory.ArchitectureComponents);
            Assert.Equal("ws", ws.Type);
            Assert.Equal("127.0.0.1", ws.RemoteHost);
            Assert.Equal("8080", ws.RemotePort);

            tracker.ActivityPeriod_Reset();
            inventory = tracker.ActivityPeriod_GetInventory();

            Assert.Equal(0, inventory.RequestCount);
            Assert.Empty(inventory.Urls);
            Assert.Empty(inventory.ArchitectureComponents);
            Assert.Equal(3, tracker.StatisticsForRemoteStatuses.RequestCount);
        }
    }
}
