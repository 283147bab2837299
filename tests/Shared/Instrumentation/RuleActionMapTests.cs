using System.Collections.Generic;
using System.Linq;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using Xunit;

namespace LanlaTra.Instrumentation.Tests
{
    /// <summary>
    /// The map from a rule's action id (what the profiler passes with each sensor event) to the action that
    /// handles it, built from the embedded policy.
    /// </summary>
    public class RuleActionMapTests
    {
        private sealed class HandlerAction : IDataflowAction
        {
            public void Execute(ref DataflowContext context)
            {
            }
        }

        /// <summary>
        /// Hands one action to every source, propagator and trigger rule, as the assess action factories do
        /// for the rules they handle.
        /// </summary>
        private sealed class DataflowActionCreator : IDataflowActionCreator
        {
            public readonly HandlerAction Action = new HandlerAction();

            public IDataflowAction MakeActionFromRule(Rule rule) =>
                rule is SourceRule || rule is PropagatorRule || rule is TriggerRule ? Action : null;
        }

        private static readonly IRuntimeUtil Runtime = new RuntimeUtil(new TestProcessWrap(), new EnvironmentWrap());

        [Fact]
        public void DisabledTriggerRules_DoNothingUntilTheyAreNoLongerListed()
        {
            var policy = new AgentPolicyBuilder(Runtime).AddAssessRulesFromXml(new PolicyResourceHelper(Runtime).GetPolicyContent()).Build();
            var creator = new DataflowActionCreator();
            var config = new Dictionary<string, object> { ["assess.disabled_rules"] = new[] { "sql-injection" } };
            var map = new RuleActionMap(policy.SigRules, new List<IDataflowActionCreator> { creator }, new TestConfiguration(config));
            var sqlTrigger = policy.SigRules.OfType<TriggerRule>().First(r => r.Name == "sql-injection");
            var pathTrigger = policy.SigRules.OfType<TriggerRule>().First(r => r.Name == "path-traversal");

            map.DisableRules(new TestConfiguration(config));
            Assert.IsType<DisableRuleAction>(map.GetRuleActionForId(sqlTrigger.ActionId).Action);
            Assert.Same(creator.Action, map.GetRuleActionForId(pathTrigger.ActionId).Action);

            config["assess.disabled_rules"] = new string[0];
            map.DisableRules(new TestConfiguration(config));
            Assert.Same(creator.Action, map.GetRuleActionForId(sqlTrigger.ActionId).Action);
            Assert.Null(map.GetRuleActionForId("SourceRule void Unknown.Method()"));
        }
    }
}
