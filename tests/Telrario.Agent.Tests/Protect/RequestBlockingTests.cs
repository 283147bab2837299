using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Tests;
using LanlaTra.Product.Protect.RequestLifecycleListeners;
using LanlaTra.Product.Protect.Rules;
using Xunit;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Product.Protect.Tests
{
    /// <summary>
    /// The handlers that refuse a request at its start: a denied IP address (IpDenylistHandler), a
    /// listed bot (BotBlockingHandler, with the agent's real configuration) and a virtual patch from the
    /// application's settings (VirtualPatchHandler with its VirtualPatchEvaluator).
    /// </summary>
    [Collection("environment")]
    public class RequestBlockingTests : IDisposable
    {
        private const string BotBlockerKey = "TELRARIO__PROTECT__RULES__BOT-BLOCKER__ENABLE";
        private readonly ProtectReports _reports = new ProtectReports();

        public RequestBlockingTests() => Environment.SetEnvironmentVariable(BotBlockerKey, "true");

        public void Dispose() => Environment.SetEnvironmentVariable(BotBlockerKey, null);

        private static ProtectInfo Request(string uri, string userAgent = null) =>
            new ProtectInfo(RequestData.CreateForTesting("GET", uri, userAgent == null ? null : new Dictionary<string, string> { ["User-Agent"] = userAgent }),
                null, new ProtectContext());

        [Fact]
        public void DeniedAddressIsRefusedAlsoBehindAProxy()
        {
            var handler = new IpDenylistHandler(_reports, _reports);
            handler.Configure(new LanlaTra.Model.ProtectSettings(new ProtectFeatures
            {
                IpDenylists = new List<IPFilter> { new IPFilter { Id = 1, Uuid = "deny-1", IP = "203.0.113.0/24" } }
            }), null);
            ProtectInfo From(string remote, params string[] forwarded) =>
                new ProtectInfo(RequestData.CreateForTesting("GET", "http://127.0.0.1/"), null, new ProtectContext(remote, forwarded));

            handler.OnRequestStart(From("198.51.100.7"));
            Assert.Throws<AttackBlockedException>(() => handler.OnRequestStart(From("203.0.113.9")));
            Assert.Throws<AttackBlockedException>(() => handler.OnRequestStart(From("10.0.0.1", "198.51.100.7", "203.0.113.50")));

            Assert.Equal(new[] { "203.0.113.9", "203.0.113.50" }, _reports.Samples.ConvertAll(s => s.Sample.Input.Value));
            Assert.All(_reports.Samples, s => Assert.Equal(("ip-denylist", RuleAttackResult.BlockedOnEntry), (s.RuleId, s.Result)));
        }

        [Fact]
        public void ListedBotIsRefusedAndReported()
        {
            var handler = new BotBlockingHandler(AssessTestConfig.Create(), null, _reports, _reports, null);
            handler.ConfigureSearchers(new ProtectSearcherSettings
            {
                BadBotBlocks = new List<BotBlockDefinition> { new BotBlockDefinition { Bot = "sqlmap", IsStartAnchor = true } }
            });
            handler.Configure(null, null);

            handler.OnRequestStart(Request("http://127.0.0.1/", "Mozilla/5.0 (not-sqlmap)"));
            Assert.Empty(_reports.Samples);

            Assert.Throws<AttackBlockedException>(() => handler.OnRequestStart(Request("http://127.0.0.1/", "SQLMap/1.7")));
            var (ruleId, sample, result) = Assert.Single(_reports.Samples);
            Assert.Equal(("bot-blocker", RuleAttackResult.BlockedOnEntry), (ruleId, result));
            Assert.True(sample.Blocked);
            Assert.Contains("sqlmap", Assert.Single(_reports.SecurityLog));
        }

        [Fact]
        public void VirtualPatchMatchesItsRequestOnly()
        {
            var handler = new VirtualPatchHandler(_reports, _reports);
            var patch = new VirtualPatch
            {
                Name = "admin", Uuid = "vp-1",
                Urls = new List<VirtualPatchCondition> { new VirtualPatchCondition { Value = "/admin", Evaluation = EvaluationType.CONTAINS } }
            };
            handler.Configure(null, new AppProtectSettings { VirtualPatches = new List<VirtualPatch> { patch } });

            handler.OnRequestStart(Request("http://127.0.0.1/shop"));
            Assert.Empty(_reports.Samples);

            Assert.Throws<AttackBlockedException>(() => handler.OnRequestStart(Request("http://127.0.0.1/admin/users")));
            var (ruleId, _, result) = Assert.Single(_reports.Samples);
            Assert.Equal(("virtual-patch", RuleAttackResult.BlockedOnEntry), (ruleId, result));
        }
    }
}
