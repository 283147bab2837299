using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.CommonConfig.Providers;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using SelmeVo.DataStructures;
using Xunit;

namespace Telrario.Agent.Tests.DalteNo
{
    /// <summary>
    /// The older-era policy chain as DalvaRia's ServerStartup joins it: the embedded policy XML,
    /// AgentPolicyBuilder, TeamServerRulesHelper and the instrumentation XML for the profiler.
    /// </summary>
    public class PolicyTests
    {
        private static AgentPolicyBuilder NewBuilder() =>
            new AgentPolicyBuilder(new FileWrap(), new LanlaTraRuntime(false, true, false, new Version(), "?"));

        private static AgentPolicy BuildEmbeddedPolicy() =>
            NewBuilder().AddAssessRules_FromXml(NordaRel.IP.ResourceHelper.GetPolicyContent(false), true).AddProtectRules().Build();

        [Fact]
        public void Policy_built_from_the_embedded_xml_holds_its_rules_and_the_protect_hooks()
        {
            var policy = BuildEmbeddedPolicy();

            Assert.Equal(8, policy.SigRules.OfType<SourceRule>().Count());
            Assert.Contains(policy.SigRules.OfType<TriggerRule>(), r => r.Name == "sql-injection");
            Assert.Contains(policy.SigRules.OfType<ControlRule>(), r => r.Tag == "HTML_ENCODED");
            Assert.Contains(policy.ProtectRules, r => r.Name == "sql-injection");
            Assert.Contains(policy.ProtectRules, r => r.Name == "path-traversal" && r.MethodSignature.Contains("FileStream.Init"));

            var xml = XDocument.Parse(policy.GetInstrumentationXml()).Root;
            Assert.Equal(policy.SigRules.Count, xml.Element("sensors").Elements().Count());
            Assert.Equal(policy.ProtectRules.Count, xml.Element("rasp").Element("hook-methods").Elements().Count());
        }

        [Fact]
        public void A_later_policy_with_override_replaces_and_disables_rules_by_signature()
        {
            const string sig = "System.String System.Web.HttpRequest.get_RawUrl()";
            var builder = NewBuilder().AddAssessRules_FromXml(NordaRel.IP.ResourceHelper.GetPolicyContent(false), true);

            builder.AddAssessRules_FromXml($"<policy><sources><method signature=\"{sig}\" target=\"R\" tags=\"UNTRUSTED\" enabled=\"false\" /></sources></policy>", false);
            Assert.Contains(builder.Build().SigRules, r => r.MethodSignature == sig);

            builder.AddAssessRules_FromXml($"<policy><sources><method signature=\"{sig}\" target=\"R\" tags=\"UNTRUSTED\" enabled=\"false\" /></sources></policy>", true);
            Assert.DoesNotContain(builder.Build().SigRules, r => r.MethodSignature == sig);
            Assert.Equal(7, builder.Build().SigRules.OfType<SourceRule>().Count());

            Assert.Throws<PolicyFileException>(() => builder.AddAssessRules_FromXml("<policy><sources>", true));
        }

        private static Config Config(params (string Key, string Value)[] settings) =>
            new Config(new CachingConfigProvider(new DataStructureFactory(), new PrioritizedConfigProvider(new List<IConfigProvider>
            {
                new InternalCodeConfigProvider(Path.GetTempPath(), settings.ToDictionary(s => s.Key, s => s.Value)),
                new DefaultConfigProvider()
            })));

        [Fact]
        public void Server_sanitizers_are_added_and_disabled_assess_and_protect_rules_dropped_on_a_copy()
        {
            var policy = BuildEmbeddedPolicy();
            var features = ServerFeatureConfig.GetDefaultSettings();
            features.Features.Assess.Sanitizers.Add(new Sanitizer { Api = "System.String My.Encoder.Encode(System.Int32, System.String*)" });

            var withSanitizer = TeamServerRulesHelper.GetPolicyModifiedByServerFeatures(Config(), policy, features);
            var sanitizer = withSanitizer.SigRules.OfType<ControlRule>().Single(r => r.Name == "sanitizers");
            Assert.Equal("System.String My.Encoder.Encode(System.Int32, System.String)", sanitizer.MethodSignature);
            Assert.Equal(1, sanitizer.Sources.Single().ParameterIndex);

            var reduced = TeamServerRulesHelper.GetPolicyModifiedByServerFeatures(Config(("assess.enable", "false"), ("protect.enable", "false")), policy, features);
            Assert.DoesNotContain(reduced.SigRules, r => r.RuleType == RuleType.Assessment);
            Assert.Empty(reduced.ProtectRules);
            Assert.Contains(policy.SigRules, r => r.RuleType == RuleType.Assessment);
            Assert.NotEmpty(policy.ProtectRules);
        }

        [Fact]
        public void Source_lists_with_a_space_after_the_comma_keep_every_entry()
        {
            Assert.Equal(new[] { "P0", "P1", "R" }, global::DalteNo.Policy.DataPointer.CreateSourceList("P0, P1, R").Select(d => d.ToString()));
            Assert.Equal(new[] { "P0", "P1", "R" }, global::LanlaTra.Instrumentation.DataPointer.CreateSourceList("P0, P1, R").Select(d => d.ToString()));
        }
    }
}
