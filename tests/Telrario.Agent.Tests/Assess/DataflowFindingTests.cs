using System.Collections.Generic;
using System.Linq;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using TriggerRule = LanlaTra.Instrumentation.Policy.Dataflow.TriggerRule;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using Xunit;

namespace LanlaTra.Product.Assess.Tests
{
    /// <summary>
    /// Untrusted input tagged at its source, carried through a string concatenation by the
    /// tracking context and the concat tag command, and turned into a finding at the SQL call.
    /// </summary>
    public class DataflowFindingTests
    {
        private static TriggerRule Rule(string name, string signature) =>
            new TriggerRule(name, new CommonRuleDetails(signature), null);

        private static MethodSnapshot Call() =>
            new MethodSnapshot(null, null, null, 0);

        [Fact]
        public void TaintedInputConcatenatedIntoSqlGivesOneFindingWithItsEvents()
        {
            const string input = "1 OR 1=1";
            const string prefix = "SELECT * FROM users WHERE id=";

            var sourceEvent = new AssessEvent(Call(), 1, null, Rule("querystring-source", "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)"));
            sourceEvent.TagRanges = new TagRanges();
            sourceEvent.TagRanges.AddTagRange(0, input.Length, EventTag.Untrusted);
            var sourceTrace = new RenvoTro(sourceEvent);

            // String.Concat(prefix, input): the input is the tracked second argument.
            var concat = new DataflowContext(prefix + input, null, new object[] { prefix, input }, null);
            var propagation = new TrackingContext();
            propagation.AddTraceForParameter(sourceTrace, 1);
            var concatTags = new ConcatTagCommand().Execute(ref concat, propagation);
            var concatEvent = new AssessEvent(Call(), 2, propagation.PreviousTraces, Rule("concat", "System.String System.String.Concat(System.String,System.String)"))
            {
                TagRanges = concatTags
            };
            var sqlTrace = new RenvoTro(propagation.PreviousTraces, concatEvent);

            // The SQL command receives the concatenated text as its first argument.
            var trigger = new TrackingContext();
            trigger.AddTraceForParameter(sqlTrace, 0);
            var triggerEvent = new AssessEvent(Call(), 3, trigger.PreviousTraces, Rule("sql-injection", "System.Void System.Data.SqlClient.SqlCommand..ctor(System.String)"))
            {
                TagRanges = trigger.GetTraceForParameter(0).TopEvent.TagRanges
            };

            var finding = new VulnerabilityBuilder().Build("sql-injection", triggerEvent, trigger.PreviousTraces);

            Assert.Equal("sql-injection", finding.RuleId);
            Assert.Equal(new[] { sourceEvent, concatEvent, triggerEvent }, finding.Events);
            var tainted = Assert.Single(triggerEvent.TagRanges.TagRangeList);
            Assert.Equal(prefix.Length, tainted.Start);
            Assert.Equal(EventTag.Untrusted, tainted.Tag);
        }

        [Fact]
        public void NoFindingWithoutATraceReachingTheCall()
        {
            var triggerEvent = new AssessEvent(Call(), 3, null, Rule("sql-injection", "System.Void System.Data.SqlClient.SqlCommand..ctor(System.String)"));

            Assert.Null(new VulnerabilityBuilder().Build("sql-injection", triggerEvent, new TrackingContext().PreviousTraces));
        }
    }
}
