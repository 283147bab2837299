using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Delegates;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Reporting.Conversion;
using LanlaTra.Startup;
using LanlaTra.Utilities;
using Xunit;

namespace LanlaTra.Instrumentation.Tests
{
    /// <summary>
    /// An instrumented method calls the static delegate fields of the profiler's container class; the
    /// agent's start builds the rule action map from the policy (ActionMapCreator) and EventControllerCommon
    /// fills those fields. The calls below are the ones the rewritten methods make.
    /// </summary>
    [Collection("SensorContainer")]
    public class EventControllerCommonTests
    {
        /// <summary>
        /// Stands in for the container class the profiler injects.
        /// </summary>
        public static class SensorContainer
        {
            public static Func<bool> GetShouldRequestBeAnalyzedDelegate;
            public static Func<bool> TryEnterScopeDelegate;
            public static Action LeaveScopeDelegate;
            public static Func<bool> TryEnterThreadStaticScopeDelegate;
            public static Action LeaveThreadStaticScopeDelegate;
            public static Action<string, object, object, object[], object> SensorEventDelegate;
            public static Func<string, object, object, object[], object, object> SensorEventWithReturnDelegate;
            public static Action<string, long, long, int, int> RefStructSliceSensorEventDelegate;
        }

        /// <summary>
        /// The sensor of each rule, as the assess action factories hand them out: records the rule, the
        /// call's arguments and whether the call arrived inside the assess scope.
        /// </summary>
        private sealed class RecordingAction : IDataflowAction
        {
            private readonly Rule _rule;
            private readonly List<string> _events;
            private readonly IPropagatorScope _scope;

            public RecordingAction(Rule rule, List<string> events, IPropagatorScope scope)
            {
                _rule = rule;
                _events = events;
                _scope = scope;
            }

            public void Execute(ref DataflowContext context)
            {
                _events.Add($"{_rule.GetType().Name}:{context.ParamArray.FirstOrDefault()}:{context.ReturnObject}:scoped={_scope.IsInsideAsyncLocalScope}");
                context.Metadata = "from " + _rule.GetType().Name;
            }
        }

        internal sealed class RecordingActionCreator : IDataflowActionCreator
        {
            private readonly List<string> _events;
            private readonly IPropagatorScope _scope;

            public RecordingActionCreator(List<string> events, IPropagatorScope scope)
            {
                _events = events;
                _scope = scope;
            }

            public IDataflowAction MakeActionFromRule(Rule rule) => new RecordingAction(rule, _events, _scope);
        }

        private static readonly IRuntimeUtil Runtime = new RuntimeUtil(new TestProcessWrap(), new EnvironmentWrap());

        private readonly List<string> _events = new List<string>();
        private readonly PropagatorScope _scope = new PropagatorScope();
        private readonly AsyncLocalThreadDataContainer _threadDataContainer = new AsyncLocalThreadDataContainer();
        private readonly AgentPolicy _policy;

        public EventControllerCommonTests()
        {
            var config = new TestConfiguration(new Dictionary<string, object>
            {
                ["agent.dotnet.secret.instrumentation_container_class"] = typeof(SensorContainer).AssemblyQualifiedName,
            });
            _policy = new AgentPolicyBuilder(Runtime).AddAssessRulesFromXml(new PolicyResourceHelper(Runtime).GetPolicyContent()).Build();
            var initState = new SensorsInitState();
            new ActionMapCreator(config, new[] { new RecordingActionCreator(_events, _scope) }, initState).SetupMap(_policy);
            new EventControllerCommon(initState, _scope, new AssessScopeHelper(_scope), _threadDataContainer, new DelegateHelper(config),
                new TelrarioMiniProfilerSensorProvider(new WrappedTimingConfig(config)), Runtime).Initialize();
        }

        /// <summary>
        /// The thread data of a request under analysis, with its trace map started.
        /// </summary>
        private void StartAnalyzedRequest()
        {
            var config = new TestConfiguration(new Dictionary<string, object>());
            var assessContext = new AssessContext(new TraceMapFactory(new LoggingExtensions(new EventConverter(config)), Runtime, config));
            assessContext.HandleRequestStart();
            _threadDataContainer.ThreadData = new ThreadData { ShouldThreadBeAnalyzed = true, AssessContext = assessContext };
        }

        private string ActionIdOf<T>() where T : Rule => _policy.SigRules.OfType<T>().First().ActionId;

        /// <summary>
        /// What the profiler's rewritten method does around a scoped rule's call: the sensor event is sent
        /// only when the call opens the scope, so calls nested in another instrumented call send none.
        /// </summary>
        private static void InstrumentedCall(string actionId, object returnObject, object thisObject, params object[] args)
        {
            if (SensorContainer.TryEnterScopeDelegate())
            {
                try
                {
                    SensorContainer.SensorEventDelegate(actionId, returnObject, thisObject, args, null);
                }
                finally
                {
                    SensorContainer.LeaveScopeDelegate();
                }
            }
        }

        [Fact]
        public void SourcePropagatorAndTriggerCalls_ReachTheirRulesSensors()
        {
            StartAnalyzedRequest();

            InstrumentedCall(ActionIdOf<SourceRule>(), "tainted", null, "id");
            InstrumentedCall(ActionIdOf<PropagatorRule>(), "tainted!", "tainted", "!");
            InstrumentedCall(ActionIdOf<TriggerRule>(), null, null, "tainted!");

            Assert.Equal(new[]
            {
                "SourceRule:id:tainted:scoped=True",
                "PropagatorRule:!:tainted!:scoped=True",
                "TriggerRule:tainted!::scoped=True",
            }, _events);
            Assert.False(_scope.IsInsideAsyncLocalScope);
            Assert.Equal("from PropagatorRule", SensorContainer.SensorEventWithReturnDelegate(ActionIdOf<PropagatorRule>(), "r", null, new object[] { "p" }, null));
        }

        [Fact]
        public void CallsOutsideAnAnalyzedRequest_NestedInAnotherCall_OrOfUnknownRules_ReachNoSensor()
        {
            _threadDataContainer.ClearThreadData();
            Assert.False(SensorContainer.GetShouldRequestBeAnalyzedDelegate());
            InstrumentedCall(ActionIdOf<SourceRule>(), "tainted", null, "id");
            SensorContainer.SensorEventDelegate(ActionIdOf<SourceRule>(), "tainted", null, new object[] { "id" }, null);
            Assert.Null(SensorContainer.SensorEventWithReturnDelegate(ActionIdOf<PropagatorRule>(), "r", null, new object[] { "p" }, null));

            StartAnalyzedRequest();
            Assert.True(SensorContainer.TryEnterScopeDelegate());
            InstrumentedCall(ActionIdOf<PropagatorRule>(), "tainted!", "tainted", "!");
            Assert.False(SensorContainer.TryEnterThreadStaticScopeDelegate());
            SensorContainer.LeaveScopeDelegate();
            Assert.True(SensorContainer.TryEnterThreadStaticScopeDelegate());
            InstrumentedCall(ActionIdOf<TriggerRule>(), null, null, "tainted!");
            SensorContainer.LeaveThreadStaticScopeDelegate();
            InstrumentedCall("SourceRule void Unknown.Method()", null, null);

            Assert.Empty(_events);
        }

        [Fact]
        public void AContainerWithoutTheDelegateFields_LeavesTheApplicationUnanalyzed_WithoutFailingTheStart()
        {
            var config = new TestConfiguration(new Dictionary<string, object>
            {
                ["agent.dotnet.secret.instrumentation_container_class"] = typeof(DelegateHelperTests.EmptyContainer).AssemblyQualifiedName,
            });
            var controller = new EventControllerCommon(new SensorsInitState(), _scope, new AssessScopeHelper(_scope), _threadDataContainer,
                new DelegateHelper(config), new TelrarioMiniProfilerSensorProvider(new WrappedTimingConfig(config)), Runtime);

            controller.Initialize();

            Assert.Null(controller.SensorCallbackDelegate);
            Assert.False(_scope.IsInsideAsyncLocalScope);
        }
    }
}
